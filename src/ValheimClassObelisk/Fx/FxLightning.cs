/*
 * Renders a short lightning bolt as LineRenderers, one main stroke plus forks, whose zigzag is
 * re-randomised every 45 ms while young and whose alpha flashes then fades. Strike builds a new
 * object or refills a pooled one, records endpoints and timing, draws the first shape and
 * activates it; Update drives flicker and fade from the start time. An inactive object marks a
 * free pool slot.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// One lightning strike: a jagged primary stroke with a few forks, redrawn a
    /// few times as it flickers before fading. Pass a pool parent (and optionally a
    /// deactivated strike to <paramref name="reuse"/>) for pooled strikes; without a
    /// pool parent the strike allocates its own root that destroys itself.
    /// </summary>
    internal sealed class FxLightning : MonoBehaviour
    {
        private LineRenderer[] _lines;
        private Vector3 _from, _to;
        private float _start, _life, _nextJitter;
        private float _width;
        private Color _colour;
        private bool _pooled;

        internal bool Available => !gameObject.activeSelf;

        public static FxLightning Strike(Vector3 from, Vector3 to, Color colour, float width,
            float life, int strands, Transform poolParent = null, FxLightning reuse = null)
        {
            if (!Fx.Enabled) return null;
            Material mat = FxAssets.Mat("fx_beam", true, 1.6f);
            if (mat == null) return null;
            bool pooled = poolParent != null;
            // Only pooled strikes go through Fx.Allow at the origin before anything is built.
            if (pooled && !Fx.Allow(from, true)) return null;
            // Pooled roots are given a zero lifetime and the pool parent; unpooled ones get life
            // plus 0.1 s.
            GameObject go = reuse != null ? reuse.gameObject : Fx.Root("lightning", from, pooled ? 0f : life + 0.1f, poolParent, pooled);
            if (go == null) return null;
            FxLightning strike = reuse != null ? reuse : go.AddComponent<FxLightning>();
            strike._pooled = pooled; strike._from = from; strike._to = to;
            strike._start = Time.time; strike._life = life;
            strike._width = width; strike._colour = colour;
            // The array is sized once. A reused strike keeps its first fork count and ignores
            // strands.
            if (strike._lines == null)
                strike._lines = new LineRenderer[1 + strands];
            for (int i = 0; i < strike._lines.Length; i++)
            {
                if (strike._lines[i] != null)
                {
                    // Existing renderers only get their colours reset, since Update sets the real
                    // colour on its next run.
                    strike._lines[i].startColor = Color.white;
                    strike._lines[i].endColor = Color.white;
                    continue;
                }
                GameObject chunk = new GameObject(i == 0 ? "main" : "branch" + i);
                chunk.transform.SetParent(go.transform, false);
                LineRenderer lr = chunk.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.textureMode = LineTextureMode.Stretch;
                lr.useWorldSpace = true;
                lr.numCornerVertices = 0;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.alignment = LineAlignment.View;
                strike._lines[i] = lr;
            }
            strike.Jitter();
            go.SetActive(true);
            return strike;
        }

        private void Jitter()
        {
            _nextJitter = Time.time + 0.045f;
            for (int i = 0; i < _lines.Length; i++)
            {
                LineRenderer lr = _lines[i];
                Vector3 a = _from, b = _to;
                float wobble = 0.18f, width = _width;
                if (i > 0) // fork — starts part-way along the main stroke, shorter and thinner
                {
                    // Forks are re-randomised on every jitter: each starts 25–65% along the main
                    // stroke, turns up to 60° either way about the vertical, and runs 25–40% of
                    // the main length plus up to 0.4 of random offset.
                    float t = Random.Range(0.25f, 0.65f);
                    a = Vector3.Lerp(_from, _to, t);
                    Vector3 dir = _to - _from;
                    b = a + Quaternion.AngleAxis(Random.Range(-60f, 60f), Vector3.up)
                        * (dir * Random.Range(0.25f, 0.4f)) + Random.insideUnitSphere * 0.4f;
                    width *= 0.45f;
                    wobble = 0.12f;
                }
                // About one segment per 0.35 units, kept within 4 to 24: a 5-unit stroke gets 15
                // segments (16 points), a 1-unit one is raised to 4.
                int segs = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 0.35f), 4, 24);
                lr.positionCount = segs + 1;
                Vector3 axis = b - a, side = Vector3.Cross(axis.normalized, Vector3.up);
                // A near-vertical bolt makes the cross product with up vanish, so a fixed sideways
                // axis is used instead.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                Vector3 other = Vector3.Cross(axis.normalized, side).normalized;
                // Displacement is 6% of the length, at least 0.04, scaled by wobble / 0.18, which
                // is 1 for the main stroke and two thirds for forks: a 5-unit main stroke gets
                // 0.3.
                float amp = Mathf.Max(axis.magnitude * 0.06f, 0.04f) * (wobble / 0.18f);
                for (int s = 0; s <= segs; s++)
                {
                    float f = (float)s / segs;
                    Vector3 p = Vector3.Lerp(a, b, f);
                    if (s > 0 && s < segs)
                    {
                        float off = amp * Mathf.Sin(f * Mathf.PI); // bulge in the middle, pinned at the ends
                        // The second perpendicular axis gets only 60% of the offset.
                        p += side * Random.Range(-off, off) + other * Random.Range(-off, off) * 0.6f;
                    }
                    lr.SetPosition(s, p);
                }
                lr.widthMultiplier = width;
            }
        }

        private void Update()
        {
            // Pooled strikes switch themselves off 0.1 s after fading out, which makes Available
            // true again.
            if (_pooled && Time.time >= _start + _life + 0.1f)
            {
                gameObject.SetActive(false);
                return;
            }
            float age = Time.time - _start, fade = age / _life;
            if (fade >= 1f) return;
            // Flicker stops after 70% of the life, so the last part fades on a fixed shape.
            if (Time.time >= _nextJitter && fade < 0.7f) Jitter();
            // Full alpha for the first 15% of life, then linear to zero: at fade 0.575 alpha is 1
            // - 0.425 / 0.85 = 0.5.
            float a = fade < 0.15f ? 1f : 1f - (fade - 0.15f) / 0.85f; // flash, then fade
            Color c = new Color(_colour.r, _colour.g, _colour.b, a);
            foreach (LineRenderer lr in _lines)
            {
                lr.startColor = c;
                lr.endColor = new Color(c.r, c.g, c.b, c.a * 0.8f);
            }
        }
    }
}
