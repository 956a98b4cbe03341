/*
 * Builds and drives the Icicle projectile's look and its shatter on impact. Start, on the moving
 * projectile, makes a child holding a cached hand-built spike mesh, a trail and a flake emitter,
 * all sharing one cached tinted material. LateUpdate then turns that child along each frame's
 * movement and records the direction in Travel. Shatter plays a cached break sound and hands the
 * effect to FxNet, falling back to ShatterLook, which spawns IcicleShard pieces reusing the same
 * mesh and material plus a burst of splinters. Each shard moves itself under gravity, spins,
 * shrinks and destroys itself at the end of its life.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Fx;

/// The Icicle projectile's look: a six-sided spike, pointed at both ends,
/// in the Brawler outline material tinted ice blue, with a short trail and
/// soft flakes shed behind it. It turns to face the way it travels.
internal sealed class IcicleVisual : MonoBehaviour
{
    private const float Length = 1.2f;
    private const float Radius = 0.09f;
    /// <summary>
    /// Doubles as the flakes' colour alpha in Start and the smallest shard scale in ShatterLook, so
    /// changing it changes both.
    /// </summary>
    private const float BackShare = 0.22f;
    private const int PieceCount = 5;

    /// <summary>
    /// Built on first use, then shared by every icicle and every shard.
    /// </summary>
    private static Mesh _mesh;
    private static Material _material;

    private Transform _icicle;
    private Vector3 _last;

    public Vector3 Travel { get; private set; } = Vector3.forward;

    private void Start()
    {
        Material material = IceMaterial();
        // Without the source material nothing is built, and a disabled component gets no
        // LateUpdate calls.
        if (material == null) { enabled = false; return; }

        GameObject icicle = new GameObject("icicle");
        // Passing false keeps local values, so the spike sits at the projectile's origin.
        icicle.transform.SetParent(transform, false);
        icicle.AddComponent<MeshFilter>().sharedMesh = Icicle();
        MeshRenderer renderer = icicle.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        TrailRenderer trail = icicle.AddComponent<TrailRenderer>();
        trail.sharedMaterial = material;
        trail.time = 0.12f;
        trail.startWidth = Radius * 1.6f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.05f;
        trail.shadowCastingMode = ShadowCastingMode.Off;

        // The emitter offset of -0.22 * Length matches the mesh's back point, so the flakes shed
        // from the rear tip.
        Fx.Layer(icicle, new FxSpec
        {
            Name = "ice-trail",
            Texture = "fx_smoke_sheet", Additive = false, SheetRandomRow = 2,
            Loop = true, Burst = 0, Rate = 45f,
            LifeMin = .35f, LifeMax = .6f, SpeedMin = .05f, SpeedMax = .2f, Drag = 2f,
            SizeMin = .12f, SizeMax = .24f,
            ColorA = new Color(.78f, .92f, 1f, BackShare),
            ColorB = new Color(1f, 1f, 1f, .14f),
            Shape = FxShape.Sphere, ShapeRadius = Radius, Offset = new Vector3(0f, 0f, -0.22f * Length),
            World = true, MaxParticles = 40,
        });
        _icicle = icicle.transform;
        // Seeding with the current position makes the first step measure real movement rather than
        // the distance from the world origin.
        _last = transform.position;
    }

    private void LateUpdate()
    {
        if (_icicle == null) return;
        Vector3 step = transform.position - _last;
        _last = transform.position;
        // A step under 0.001 units keeps the last facing and Travel, and it also avoids calling
        // LookRotation with a zero vector.
        if (step.sqrMagnitude <= 1e-6f) return;
        Travel = step.normalized;
        // The mesh's tip lies along +Z, so LookRotation points the tip the way the projectile
        // moves; this sets the world rotation, ignoring how the parent is turned.
        _icicle.rotation = Quaternion.LookRotation(step);
    }

    private static readonly string[] BreakSounds =
    {
        "sfx_ice_hit",
        "sfx_icecrystal_destroyed",
        "sfx_ice_shatter",
        "sfx_iceshard_hit",
        "sfx_glass_destroyed",
    };

    private static GameObject _breakSound;
    private static bool _soundLooked;

    public static string BreakSoundName => Sound() != null ? Sound().name : "(none)";

    private static GameObject Sound()
    {
        // The lookup runs only once ZNetScene exists, so an early call returns null and a later
        // call tries again. The first listed name that resolves wins; if none does, the null
        // result stays for good.
        if (!_soundLooked && ZNetScene.instance != null)
        {
            _soundLooked = true;
            foreach (string name in BreakSounds)
            {
                _breakSound = ZNetScene.instance.GetPrefab(name);
                if (_breakSound != null) break;
            }
        }
        return _breakSound;
    }

    /// A hit on anything: plays the break sound here, then sends the shatter
    /// through FxNet, or plays its look locally when FxNet does not send it.
    public static void Shatter(Vector3 point, Vector3 travel)
    {
        GameObject sound = Sound();
        // The sound is spawned here before the send, so it plays on this side whether or not FxNet
        // takes the message.
        if (sound != null) UnityEngine.Object.Instantiate(sound, point, Quaternion.identity);

        // A true result means FxNet took the shatter, so the local look is skipped.
        if (FxNet.Send(new FxMsg { Id = FxId.IcicleShatter, A = point, B = travel })) return;
        ShatterLook(point, travel);
    }

    /// The look of the shatter alone, without the sound.
    public static void ShatterLook(Vector3 point, Vector3 travel)
    {
        GameObject host = Fx.Root("icicle_hit", point, 0.8f, null);
        // If Fx.Root gives nothing, no pieces or particles are made.
        if (host == null) return;

        Material material = IceMaterial();
        if (material != null)
        {
            // Each piece gets a random scale from BackShare to 0.4, so a piece is about 0.26 to
            // 0.48 units long against the 1.2-unit spike.
            for (int i = 0; i < PieceCount; i++)
                IcicleShard.Spawn(point, travel, Icicle(), material, UnityEngine.Random.Range(BackShare, 0.4f));
        }

        // the splinters flying off the break
        Fx.Layer(host, new FxSpec
        {
            Name = "splinters",
            Texture = "fx_shard",
            Burst = 6,
            LifeMin = .18f, LifeMax = .30f,
            SpeedMin = 2f, SpeedMax = 3.5f, Drag = 2f, Gravity = 1f,
            SizeMin = .05f, SizeMax = Radius,
            ColorA = new Color(.74f, .9f, 1f), ColorB = Color.white,
            Shape = FxShape.Sphere, ShapeRadius = .05f,
            Render = ParticleSystemRenderMode.Stretch, LengthScale = 1.4f, VelocityScale = .02f, Intensity = Length,
        });
        Fxh.Pop(host, new Color(.74f, .9f, 1f), .3f, .1f, 0.8f, "fx_glow");
    }

    /// A copy of the Brawler outline material with its colours turned to
    /// ice blue and no push.
    private static Material IceMaterial()
    {
        // Once the copy exists it is reused; while the source is missing, each call returns null
        // and retries later.
        if (_material != null) return _material;
        Material source = BrawlerBundledFx.OutlineMaterial();
        if (source == null) return null;

        // A copy, so the tint below leaves the Brawler's own material unchanged.
        _material = new Material(source) { name = "ClassFx_icicle" };
        _material.SetColor("_ColorDeep", new Color(.32f, .62f, .9f, .9f));
        _material.SetColor("_ColorRim", new Color(.88f, .97f, 1f, 1f));
        _material.SetFloat("_Intensity", 1.6f);
        // The guard skips shaders that have no _Push property.
        if (_material.HasProperty("_Push")) _material.SetFloat("_Push", 0f);
        return _material;
    }

    /// A six-sided spike pointed at both ends, built by hand with one normal
    /// per face so it shades flat.
    private static Mesh Icicle()
    {
        if (_mesh != null) return _mesh;

        // The tip is 0.936 ahead and the back 0.264 behind, so the total is Length and the widest
        // ring sits at the origin.
        Vector3 tip = new Vector3(0f, 0f, Length * 0.78f);
        Vector3 back = new Vector3(0f, 0f, -Length * 0.22f);

        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<int> triangles = new List<int>();
        const int Sides = 6;
        for (int i = 0; i < Sides; i++)
        {
            // Each pass takes one edge of a hexagon of radius Radius in the XY plane at z = 0, and
            // builds a face to the tip and one to the back.
            float a0 = i * Mathf.PI * 2f / Sides;
            float a1 = (i + 1) * Mathf.PI * 2f / Sides;
            Vector3 r0 = new Vector3(Mathf.Cos(a0) * Radius, Mathf.Sin(a0) * Radius, 0f);
            Vector3 r1 = new Vector3(Mathf.Cos(a1) * Radius, Mathf.Sin(a1) * Radius, 0f);
            Face(vertices, normals, triangles, r0, r1, tip);
            Face(vertices, normals, triangles, r1, r0, back);
        }

        _mesh = new Mesh { name = "ClassFx_icicle" };
        _mesh.SetVertices(vertices);
        _mesh.SetNormals(normals);
        _mesh.SetTriangles(triangles, 0);
        _mesh.RecalculateBounds();
        return _mesh;
    }

    private static void Face(List<Vector3> vertices, List<Vector3> normals, List<int> triangles,
                             Vector3 a, Vector3 b, Vector3 apex)
    {
        // The raw cross-product direction depends on winding, so the next lines turn the normal
        // away from the spike's axis.
        Vector3 normal = Vector3.Cross(b - a, apex - a).normalized;
        Vector3 centre = (a + b + apex) / 3f;
        if (Vector3.Dot(normal, new Vector3(centre.x, centre.y, 0f)) < 0f) normal = -normal;
        // Each face gets its own three vertices, all with the same normal, which is what makes it
        // shade flat.
        int first = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(apex);
        normals.Add(normal); normals.Add(normal); normals.Add(normal);
        triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
        // The same triangle is added again with reversed winding, so the face draws whichever side
        // is culled.
        triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
    }
}

/// A piece of a shattered Icicle: it flies off tumbling and falling, and
/// shrinks away over the last part of its life.
internal sealed class IcicleShard : MonoBehaviour
{
    private const float Life = 0.55f;
    private const float Gravity = 9.8f;

    private Vector3 _velocity;
    private Vector3 _spin;
    private Vector3 _scale;
    private float _born;

    /// `travel` sets where the pieces go: mostly back the way the Icicle
    /// came, scattered around it, with a bit of lift.
    public static void Spawn(Vector3 point, Vector3 travel, Mesh mesh, Material material, float size)
    {
        GameObject shard = new GameObject("icicle_piece");
        shard.transform.position = point;
        shard.transform.rotation = UnityEngine.Random.rotation;
        shard.transform.localScale = Vector3.one * size;
        shard.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = shard.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        IcicleShard flying = shard.AddComponent<IcicleShard>();
        // For travel along +Z, -0.6 Z and +0.6 up are added to a random unit vector, so most
        // pieces fly back and up, though the random part can still send some forward.
        Vector3 direction = (-travel * 0.6f + UnityEngine.Random.onUnitSphere + Vector3.up * 0.6f).normalized;
        flying._velocity = direction * UnityEngine.Random.Range(2f, 4.5f);
        // Up to 720 degrees per second about a random axis.
        flying._spin = UnityEngine.Random.insideUnitSphere * 720f;
        flying._scale = shard.transform.localScale;
        // Uses Time.time, so the lifetime follows scaled game time.
        flying._born = Time.time;
    }

    private void Update()
    {
        float age = Time.time - _born;
        if (age >= Life)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // Velocity is updated before position, so gravity acts from the first frame.
        _velocity += Vector3.down * Gravity * Time.deltaTime;
        transform.position += _velocity * Time.deltaTime;
        transform.Rotate(_spin * Time.deltaTime, Space.Self);
        float t = age / Life;
        // Full size for the first 60% of Life (0.33 s), then a linear shrink to zero; for example,
        // t = 0.8 gives 1 - 0.2 / 0.4 = 0.5.
        transform.localScale = _scale * (t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f);
    }
}
