using UnityEngine;

namespace ValheimClassObelisk.Fx;
// A ring flat on the ground, drawn as a worldspace beam strip. Two shapes: a one-shot
// pulse that widens from -> to and fades, and a standing ring that follows a transform
// at a radius read from a callback until it is stopped.
internal sealed class FxGroundCircle : MonoBehaviour
{
    private const int Segments = 56;

    private LineRenderer _line;
    private Transform _follow;
    private Vector3 _centre;
    private System.Func<float> _radius;
    private float _from, _to, _start, _life;
    private Color _colour;
    private bool _standing, _stopping;
    private float _stopAt, _arcHalf, _arcMid;

    // A standing ring reads its radius and remeasures the ground at most every quarter
    // second, unless it has moved.
    private Vector3 _lastCentre;
    private float _lastRadius;
    private float _nextGround, _nextRadius, _shownRadius;

    private readonly Vector3[] _points = new Vector3[Segments + 1];

    /// <summary>One-shot pulse. 'delay' holds it back, so staggered pulses can be fired
    /// from one call.</summary>
    public static FxGroundCircle Pulse(Vector3 centre, float from, float to,
        float life, Color colour, float width, float intensity = 1.3f, float delay = 0f)
    {
        // The root is given life + delay + 0.1 s, so it outlasts the animation, which destroys
        // itself at the end of its life.
        var c = Create("pulse", centre, width, intensity, life + delay + 0.1f);
        if (c == null) return null;
        c._centre = centre;
        c._from = from;
        c._to = to;
        c._start = Time.time + delay;
        // Floored at 0.05 s so the progress division in LateUpdate stays finite.
        c._life = Mathf.Max(0.05f, life);
        c._colour = colour;
        // A delayed pulse stays hidden until its start. LateUpdate enables it.
        c._line.enabled = delay <= 0f;
        return c;
    }

    /// <summary>A pulse over an arc centred on 'forward' rather than the whole turn.</summary>
    public static FxGroundCircle ArcPulse(Vector3 centre, Vector3 forward, float arcDegrees,
        float from, float to, float life, Color colour, float width, float intensity = 1.3f, float delay = 0f)
    {
        var c = Pulse(centre, from, to, life, colour, width, intensity, delay);
        if (c != null)
        {
            // Clamped to at least 1° so _arcHalf never reaches 0, which Rebuild treats as a full
            // ring.
            c._arcHalf = Mathf.Clamp(arcDegrees, 1f, 359f) * 0.5f * Mathf.Deg2Rad;
            // Measured in the XZ plane from +x toward +z, the same convention Rebuild uses for its
            // cos and sin.
            c._arcMid = Mathf.Atan2(forward.z, forward.x);
        }
        return c;
    }

    /// <summary>
    /// Standing ring: fades in, follows 'follow' and holds 'radius()'; Stop() fades it
    /// out and destroys it.
    /// </summary>
    public static FxGroundCircle Standing(Transform follow, System.Func<float> radius,
        Color colour, float width, float intensity = 1f)
    {
        if (follow == null) return null;
        var c = Create("standing", follow.position, width, intensity, 0f, true);
        if (c == null) return null;
        c._follow = follow;
        c._radius = radius;
        c._colour = colour;
        c._standing = true;
        c._start = Time.time;
        return c;
    }

    private static FxGroundCircle Create(string name, Vector3 position,
        float width, float intensity, float life, bool force = false)
    {
        var material = FxAssets.Mat("fx_beam", true, intensity);
        var root = Fx.Root("ring_" + name, position, life, null, force);
        if (root == null || material == null)
        {
            if (root != null) Object.Destroy(root);
            return null;
        }
        // Any component set-up that fails leaves the root to the lifetime it was given.
        var line = root.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.useWorldSpace = true;
        line.loop = false;
        // Segments + 1 points with no loop: on a full ring the last point lands at 2π, on the
        // first, closing it. On an arc it is the far end.
        line.positionCount = Segments + 1;
        line.widthMultiplier = width;
        line.textureMode = LineTextureMode.Stretch;
        line.alignment = LineAlignment.View;
        line.numCornerVertices = 0;
        line.numCapVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        var circle = root.AddComponent<FxGroundCircle>();
        circle._line = line;
        return circle;
    }

    public void Stop()
    {
        if (_stopping) return;
        _stopping = true;
        _stopAt = Time.time;
    }

    private void LateUpdate()
    {
        float radius, intensity;
        if (_standing)
        {
            if (_follow == null)
            {
                Destroy(gameObject);
                return;
            }
            _centre = _follow.position;
            // The radius callback is polled at most every 0.25 s, and it defaults to 1 when none
            // was given.
            if (Time.time >= _nextRadius)
            {
                _shownRadius = _radius != null ? _radius() : 1f;
                _nextRadius = Time.time + 0.25f;
            }
            radius = _shownRadius;
            // Fades in over 0.5 s, then breathes between 0.7 and 1.0 with a period of about 2.6 s.
            intensity = Mathf.Clamp01((Time.time - _start) / 0.5f) * (0.7f + 0.3f * Mathf.Sin(Time.time * 2.4f));
            if (_stopping)
            {
                // Once stopped, the ring fades over 0.6 s and then destroys itself.
                float k = (Time.time - _stopAt) / 0.6f;
                if (k >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                intensity *= 1f - k;
            }
        }
        else
        {
            if (Time.time < _start) return;
            _line.enabled = true;
            float t = (Time.time - _start) / _life;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // Cubic ease-out: at half life k is 0.875, so the ring has covered most of its spread
            // early.
            float k = 1f - (1f - t) * (1f - t) * (1f - t);
            radius = Mathf.Lerp(_from, _to, k);
            // Brightens over the first 12% of life, then falls linearly and is squared: at t 0.56
            // it is 0.5² = 0.25.
            intensity = t < 0.12f ? t / 0.12f : 1f - (t - 0.12f) / 0.88f;
            intensity *= intensity;
        }

        // Pulses rebuild every frame. A standing ring rebuilds when it moves or its radius
        // changes, or every 0.25 s in case the ground changed under it.
        if (!_standing || !_centre.Equals(_lastCentre) || radius != _lastRadius || Time.time >= _nextGround)
        {
            Rebuild(radius);
            _lastCentre = _centre;
            _lastRadius = radius;
            _nextGround = Time.time + 0.25f;
        }
        var c = new Color(_colour.r, _colour.g, _colour.b, _colour.a * intensity);
        _line.startColor = c;
        _line.endColor = c;
    }

    // Each point casts down onto the ground rather than sitting at centre.y: a ring at
    // chest height over a hill would dip into it (or float over a drop).
    private void Rebuild(float radius)
    {
        int mask = Fx.GroundMask;
        for (int i = 0; i <= Segments; i++)
        {
            float angle = _arcHalf > 0f
                ? _arcMid - _arcHalf + i * (2f * _arcHalf / Segments)
                : i * (Mathf.PI * 2f / Segments);
            var point = _centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // The ray searches from 0.9 m above to 1.5 m below the ring plane. With no hit, the
            // point keeps the centre height plus the same 0.06 m lift.
            if (Physics.Raycast(point + Vector3.up * 0.9f, Vector3.down, out var hit, 2.4f, mask, QueryTriggerInteraction.Ignore))
                point.y = hit.point.y + 0.06f;
            else
                point.y += 0.06f;
            _points[i] = point;
        }
        _line.SetPositions(_points);
    }
}
