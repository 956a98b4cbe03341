using System;
using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using Rng = UnityEngine.Random;

namespace ValheimClassObelisk.Fx;
/// <summary>
/// One creature's ice: crystals and icicles placed on body anchors once, then grown and melted by
/// rank each frame. Clear removes the objects and the per-instance material.
/// </summary>
internal sealed class FrostCrystals
{
    // Crystals grow in rank order and melt back the same way. An icicle is sized on
    // its own scale.
    private const float GrowRate = 3.2f, MeltRate = 2.2f;
    private const int Sides = 6;
    private const float MinGirth = 0.045f, DownFacing = -0.45f;

    // Sunk a hair below the surface: it has to look standing, not pasted on.
    private const float Sink = 0.012f;

    // The unit size the ice shader paints its noise in.
    private const float CrystalUnit = 0.22f;

    // Bones that carry no crystal.
    private static readonly string[] SmallParts =
    {
        "hand", "finger", "thumb", "foot", "toe", "jaw",
    };

    private static Mesh _mesh;

    private readonly Character _owner;
    private readonly IceVariant _variant;
    private readonly List<Crystal> _crystals = new();
    private readonly float _scale;
    private Material _material;
    private bool _built;
    private int _clusters, _icicles;
    private float _fullness = 0.5f, _wantedFullness = 0.5f;

    public FrostCrystals(Character owner, IceVariant variant)
    {
        _owner = owner;
        _variant = variant;
        _scale = Mathf.Max(0.3f, Body.Of(owner).Scale);
    }

    /// <summary>How many clusters and icicles to show, and how full they grow.</summary>
    public void Show(int clusters, int icicles, float fullness)
    {
        _clusters = clusters;
        _icicles = icicles;
        // Only fullness is clamped. Counts above what Build placed just leave every crystal on,
        // and zero or less melts them all.
        _wantedFullness = Mathf.Clamp01(fullness);
    }

    public void Update(float dt)
    {
        // Built lazily, once there is something to show.
        if (!_built && (_clusters > 0 || _icicles > 0))
            Build();

        float was = _fullness;
        // Fullness moves 1.5 per second: going from 0.5 to 1 takes a third of a second.
        _fullness = Mathf.MoveTowards(_fullness, _wantedFullness, dt * 1.5f);
        foreach (var crystal in _crystals)
        {
            if (crystal.Transform == null) continue;
            // Counts may lower as well as rise. Each enters and leaves through its own
            // growth, in rank order either way.
            bool on = crystal.Rank < (crystal.Icicle ? _icicles : _clusters);
            float before = crystal.Grown;
            // From empty to full takes about 0.31 s at 3.2 per second. Melting takes about 0.45 s
            // at 2.2.
            crystal.Grown = Mathf.MoveTowards(crystal.Grown, on ? 1f : 0f, dt * (on ? GrowRate : MeltRate));
            // Scale is rewritten only when this crystal or the overall fullness moved, so settled
            // crystals cost no transform writes.
            if (crystal.Grown != before || _fullness != was)
            {
                // A spike scaled to zero is still a drawn mesh.
                if (crystal.Renderer != null && crystal.Renderer.enabled != crystal.Grown > 0f)
                    crystal.Renderer.enabled = crystal.Grown > 0f;
                // A slight overshoot midway through growing.
                float tip = crystal.Grown * (1f + 0.15f * Mathf.Sin(crystal.Grown * Mathf.PI));
                // Fullness maps to 55-100% of full size: the starting 0.5 gives 0.775.
                crystal.Transform.localScale = crystal.Full * (tip * Mathf.Lerp(0.55f, 1f, _fullness));
            }
        }
    }

    /// <summary>
    /// _built is left set, so Update never builds this instance again after a Clear.
    /// </summary>
    public void Clear()
    {
        foreach (var crystal in _crystals)
            if (crystal.Transform != null)
                UnityEngine.Object.Destroy(crystal.Transform.gameObject);
        _crystals.Clear();
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
            _material = null;
        }
    }

    private void Build()
    {
        var anchors = BodyAnchors.Of(_owner, false);
        var source = FxAssets.Ice;
        // Returns before _built is set, so a missing anchor list or ice asset is retried on the
        // next Update.
        if (anchors == null || anchors.All == null || source == null) return;
        _built = true;

        // A copy per instance, so the variant's settings never reach the shared ice asset. Clear
        // destroys the copy.
        _material = new Material(source) { name = "ClassFx_ice_crystal" };
        _variant.ApplyTo(_material);
        // Solid coverage, no push.
        _material.SetFloat("_Coverage", 1.1f);
        _material.SetFloat("_Push", 0f);
        _material.SetFloat("_Spike", 0f);
        _material.SetFloat("_UnitScale", CrystalUnit);

        // Seeded from the ZDOID hash when the creature has one, else its instance id, so each
        // creature gets its own layout from a fixed seed.
        var random = new System.Random(_owner.GetZDOID() is var z && !z.IsNone() ? z.GetHashCode() : _owner.GetInstanceID());

        int clusters = 0, icicles = 0;
        foreach (var anchor in anchors.All)
        {
            // Anchors are taken in list order, so earlier anchors get the lower ranks and show
            // first.
            if (clusters >= _variant.Clusters && icicles >= _variant.Icicles) break;
            if (!Carries(anchor)) continue;
            var outward = BodyAnchors.Outward(anchor).normalized;

            // An outward y below -0.45 means the surface faces more than about 27° below
            // horizontal.
            if (outward.y < DownFacing)
            {
                // Underside: hangs straight down, as an icicle.
                if (icicles >= _variant.Icicles) continue;
                float length = _variant.CrystalLength * Range(random, 0.7f, 1.25f) * _scale;
                // Icicle width is 10-15% of its length. Its rank is the icicle count so far,
                // independent of cluster ranks.
                Add(anchor, Vector3.down, length, length * Range(random, 0.10f, 0.15f), icicles++, icicle: true, random);
                continue;
            }

            if (clusters >= _variant.Clusters) continue;
            float l = _variant.CrystalLength * Range(random, 0.65f, 1.1f) * _scale;
            // The main crystal stands near the surface normal, tilted by up to the
            // variant's tilt.
            var crystalDir = Tilted(outward, Range(random, 0f, _variant.CrystalTilt), random);
            Add(anchor, crystalDir, l, l * Range(random, 0.17f, 0.25f), clusters, icicle: false, random);

            // A side splinter in the same rank, so it grows and melts with its crystal.
            var splinterDir = Tilted(outward, Range(random, 30f, 55f), random);
            Add(anchor, splinterDir, l * Range(random, 0.45f, 0.65f), l * Range(random, 0.10f, 0.15f), clusters, icicle: false, random);
            clusters++;
        }
    }

    private bool Carries(BodyAnchors.Anchor anchor)
    {
        // The girth threshold scales with the creature: at scale 2, anchors under 0.09 carry
        // nothing.
        if (anchor.Bone == null || anchor.Girth < MinGirth * _scale) return false;
        // Matched by lower-case substring, so names such as "LeftHand" or "RightToeBase" are
        // skipped.
        var name = anchor.Bone.name.ToLowerInvariant();
        foreach (var small in SmallParts)
            if (name.Contains(small)) return false;
        return true;
    }

    private void Add(BodyAnchors.Anchor anchor, Vector3 direction, float length, float width, int rank, bool icicle, System.Random random)
    {
        var go = new GameObject(icicle ? "ClassFx_icicle" : "ClassFx_ice_crystal");
        var t = go.transform;
        t.SetParent(anchor.Bone, false);
        t.position = BodyAnchors.Point(anchor) - BodyAnchors.Outward(anchor).normalized * Sink;
        // A random roll about its own axis: a cluster of identical prisms reads as machined.
        t.rotation = Quaternion.FromToRotation(Vector3.up, direction) * Quaternion.AngleAxis(Range(random, 0f, 360f), Vector3.up);

        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = SpikeMesh();
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = _material;
        r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        // localScale multiplies the bone's lossy scale too, so undo it. Only uniform
        // bone scales are accounted for.
        float boneScale = Mathf.Max(0.00001f, Mathf.Abs(anchor.Bone.lossyScale.x));
        var full = new Vector3(width, length, width) / boneScale;
        // Starts at zero scale and hidden. Update reveals it as it grows.
        t.localScale = Vector3.zero;
        r.enabled = false;

        _crystals.Add(new Crystal { Transform = t, Renderer = r, Full = full, Rank = rank, Icicle = icicle });
    }

    /// <summary>Tilts a direction by degrees, about a random axis perpendicular to it.</summary>
    private static Vector3 Tilted(Vector3 direction, float degrees, System.Random random)
    {
        // A cross with up degenerates for near-vertical directions, so right is used once |y|
        // reaches 0.9.
        var side = Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        // Spinning the perpendicular axis about the direction sends the tilt toward a random
        // heading.
        var orbit = Quaternion.AngleAxis(Range(random, 0f, 360f), direction);
        return Quaternion.AngleAxis(degrees, orbit * side) * direction;
    }

    private static float Range(System.Random random, float from, float to) =>
        from + (float)random.NextDouble() * (to - from);

    // A hexagonal crystal: a 0.8-wide base flaring to a unit-wide collar at 0.62,
    // capped by a point. One mesh serves every creature.
    private static Mesh SpikeMesh()
    {
        // One static mesh for every instance. Clear never destroys it.
        if (_mesh != null) return _mesh;

        const int sides = Sides;
        var tip = new Vector3(0.1f, 1f, 0.05f);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int i = 0; i < sides; i++)
        {
            float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
            var n0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
            var n1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
            var b0 = n0 * 0.8f;
            var b1 = n1 * 0.8f;
            var t0 = n0 * 1f + new Vector3(0f, 0.62f, 0f);
            var t1 = n1 * 1f + new Vector3(0f, 0.62f, 0f);
            // Per side: two triangles for the flared wall and one from the collar to the tip.
            // Unshared vertices make RecalculateNormals give flat facets.
            Face(vertices, triangles, b0, t0, t1);
            Face(vertices, triangles, b0, t1, b1);
            Face(vertices, triangles, t0, tip, t1);
        }

        _mesh = new Mesh { name = "ClassFx_ice_spike" };
        _mesh.SetVertices(vertices);
        _mesh.SetTriangles(triangles, 0);
        _mesh.RecalculateNormals();
        _mesh.RecalculateBounds();
        return _mesh;
    }

    private static void Face(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
    {
        var normal = Vector3.Cross(b - a, c - a);
        var centre = (a + b + c) / 3f;
        // Wound outward, so the lit side is the one facing away from the crystal's axis.
        var outward = new Vector3(centre.x, 0f, centre.z);
        int i = vertices.Count;
        vertices.Add(a);
        // b and c are swapped when the cross product points inward, so the face's front matches
        // the normal RecalculateNormals derives.
        if (Vector3.Dot(normal, outward) >= 0f) { vertices.Add(b); vertices.Add(c); }
        else { vertices.Add(c); vertices.Add(b); }
        triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
    }

    private sealed class Crystal
    {
        public Transform Transform;
        public MeshRenderer Renderer;
        public Vector3 Full;
        public float Grown;
        public int Rank;
        public bool Icicle;
    }
}
