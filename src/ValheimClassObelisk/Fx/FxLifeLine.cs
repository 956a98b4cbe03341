/*
 * Draws a glowing trail of motes that travels from a source to a target along a lifted arc and
 * reports arrival through a callback. Play builds the object, its endpoints and two particle
 * layers that emit only when told to. Update then emits at points on the curve each frame,
 * re-reading both transforms so a moving caster or target bends the arc as it goes.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Motes drifting along a parabolic arc from a caster to a point that may itself
    /// move. The head mote leads along the arc; when it arrives, <see cref="_onArrive"/>
    /// is invoked once with the arrival position, and the trail fades behind it.
    /// </summary>
    internal sealed class FxLifeLine : MonoBehaviour
    {
        private Transform _from, _to;
        /// <summary>
        /// _fromFallback is the start point captured in Play; it stands in for either endpoint once
        /// that endpoint's transform is gone.
        /// </summary>
        private Vector3 _fromOffset, _toOffset, _fromFallback;
        private float _start, _travel, _life;
        private ParticleSystem _motes, _head;
        private Color _colour;
        private float _arc;
        private bool _arrived;
        private System.Action<Vector3> _onArrive;

        public static FxLifeLine Play(Transform from, Vector3 fromOffset, Transform to, Vector3 toOffset,
            Color colour, float travelSeconds, float arcHeight, System.Action<Vector3> onArrive = null)
        {
            // Without a target nothing is created and the caller gets null, so onArrive never
            // runs.
            if (!Fx.Enabled || to == null) return null;
            Vector3 p0 = from != null ? from.position + fromOffset : fromOffset;
            GameObject go = Fx.Root("lifeline", p0, travelSeconds + 1.2f);
            if (go == null) return null;
            FxLifeLine line = go.AddComponent<FxLifeLine>();
            line._from = from; line._fromOffset = fromOffset; line._fromFallback = p0;
            line._to = to; line._toOffset = toOffset;
            // Travel is floored at 0.1 s because Update divides by it, while the lifetime uses the
            // raw value: travelSeconds 0 gives travel 0.1 and life 0.6.
            line._start = Time.time; line._travel = Mathf.Max(0.1f, travelSeconds);
            line._life = travelSeconds + 0.6f; line._colour = colour; line._arc = arcHeight;
            line._onArrive = onArrive;
            line._motes = Fx.Layer(go, new FxSpec
            {
                Name = "motes", Texture = "fx_glow", Burst = 0, Rate = 0f,
                Duration = line._life, LifeMin = 0.22f, LifeMax = 0.35f,
                SpeedMin = 0f, SpeedMax = 0.1f, SizeMin = 0.06f, SizeMax = 0.11f,
                ColorA = colour, ColorB = Color.Lerp(colour, Color.white, 0.35f),
                OverLife = Fx.FadeInOut(0.05f, 0.3f), SizeOverLife = Fx.Grow(1f, 0.3f),
                Shape = FxShape.Point, World = true, Intensity = 1.2f, MaxParticles = 400,
            });
            line._head = Fx.Layer(go, new FxSpec
            {
                Name = "head", Texture = "fx_glow", Burst = 0, Rate = 0f,
                Duration = line._life, LifeMin = 0.12f, LifeMax = 0.12f,
                SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.2f, SizeMax = 0.24f,
                ColorA = Color.Lerp(colour, Color.white, 0.5f), ColorB = colour,
                OverLife = Fx.FadeInOut(0.01f, 0.5f),
                Shape = FxShape.Point, World = true, Intensity = 1.4f, MaxParticles = 40,
            });
            return line;
        }

        private Vector3 From() => _from != null ? _from.position + _fromOffset : _fromFallback;
        private Vector3 To() => _to != null ? _to.position + _toOffset : _fromFallback;

        /// <summary>
        /// Quadratic Bezier whose control point sits _arc above the midpoint; at t = 0.5 it yields
        /// the midpoint plus half the arc, so arcHeight 2 peaks 1 unit above the straight line.
        /// </summary>
        private Vector3 Point(float t)
        {
            Vector3 a = From(), b = To();
            Vector3 mid = (a + b) * 0.5f + Vector3.up * _arc;
            float u = 1f - t;
            return u * u * a + 2f * u * t * mid + t * t * b;
        }

        private void Update()
        {
            if (_motes == null) return;
            float age = Time.time - _start;
            float prog = Mathf.Clamp01(age / _travel);
            // Motes are spread along the arc already travelled, denser near the head.
            int emit = prog < 1f ? 4 : 0;
            for (int i = 0; i < emit; i++)
            {
                // The square root of a uniform value makes density grow linearly toward the head:
                // a draw of 0.25 lands halfway along the travelled part.
                float t = prog * Mathf.Sqrt(Random.value);
                ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
                {
                    position = Point(t) + Random.insideUnitSphere * 0.04f,
                    applyShapeToPosition = false,
                };
                _motes.Emit(p, 1);
            }
            if (prog < 1f && _head != null)
                _head.Emit(new ParticleSystem.EmitParams { position = Point(prog), applyShapeToPosition = false }, 1);
            if (prog >= 1f && !_arrived)
            {
                _arrived = true;             // arrival fires once, before the trail fades
                // The target is read at arrival time, so the callback gets where the target is
                // now, not where it was at launch.
                Vector3 pos = To();
                _onArrive?.Invoke(pos);
            }
            // Destroy(this) removes only this component; emitted particles play out.
            if (age > _life) Destroy(this);
        }
    }
}
