using UnityEngine;
using Random = UnityEngine.Random;
using Rendering = UnityEngine.Rendering;

namespace ValheimClassObelisk.Fx;
// A fan of five feathers drawn as quads from a wing joint. The fan sweeps slowly and
// ripples (phase per feather, so they drag rather than open as a block), and every
// feather flashes independently.
internal sealed class StormWingMesh : MonoBehaviour
{
    private const float Width = 0.13f;

    // Feather angles in degrees from straight back, about the joint's x axis, and their
    // lengths in metres.
    private static readonly float[] Angles = { 15f, 35f, 55f, 72f, 86f };
    private static readonly float[] Lengths = { 0.17f, 0.22f, 0.27f, 0.30f, 0.26f };

    private readonly Vector3[] _vertices = new Vector3[20];
    private readonly Color[] _colours = new Color[20];
    private Mesh _mesh;
    private float _seed;

    /// <summary>Builds the feathered wing mesh as a child of a wing GameObject.</summary>
    public static void Add(GameObject wing)
    {
        var material = FxAssets.Mat("fx_leaf", true, 1.7f);
        if (wing == null || material == null) return;
        var root = new GameObject("ClassFx_wing_feathers");
        root.transform.SetParent(wing.transform, false);
        var fx = root.AddComponent<StormWingMesh>();
        fx._seed = Random.Range(0f, 100f);
        fx._mesh = new Mesh { name = "ClassFx_wing" };
        fx._mesh.MarkDynamic();
        // Vertices go in first: Unity refuses triangles that index vertices the mesh does not have
        // yet.
        fx.Build(0f);

        var uvs = new Vector2[20];
        var triangles = new int[30];
        for (int i = 0; i < 5; i++)
        {
            int v = i * 4;
            uvs[v] = new Vector2(0, 0);
            uvs[v + 1] = new Vector2(1, 0);
            uvs[v + 2] = new Vector2(0, 1);
            uvs[v + 3] = new Vector2(1, 1);
            int t = i * 6;
            // Two triangles per feather quad: root pair v and v+1, tip pair v+2 and v+3.
            triangles[t] = v; triangles[t + 1] = v + 2; triangles[t + 2] = v + 1;
            triangles[t + 3] = v + 1; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        fx._mesh.uv = uvs;
        fx._mesh.triangles = triangles;
        // Fixed bounds because vertices change every frame and bounds are never recalculated. They
        // span -0.15 to 0.45 on y and z.
        fx._mesh.bounds = new Bounds(new Vector3(0f, 0.15f, 0.15f), new Vector3(0.6f, 0.6f, 0.6f));

        root.AddComponent<MeshFilter>().sharedMesh = fx._mesh;
        var r = root.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    private void Update() => Build(Time.time);

    private void Build(float time)
    {
        // The sweep is ±4° with a period of about 0.48 s.
        float sweep = Mathf.Sin((time + _seed) * 13f) * 4f;
        for (int i = 0; i < 5; i++)
        {
            // The inner feather takes 40% of the sweep and the outer one all of it, so the fan
            // bends rather than turning rigidly.
            float angle = (Angles[i] + sweep * (0.4f + 0.15f * i)) * Mathf.Deg2Rad;
            // Feathers lie in the joint's YZ plane. Angle 0 points along +z.
            var direction = new Vector3(0, Mathf.Sin(angle), Mathf.Cos(angle));
            var side = new Vector3(0, Mathf.Cos(angle), -Mathf.Sin(angle)) * Width * 0.5f;
            var tip = direction * Lengths[i];

            int v = i * 4;
            _vertices[v] = -side;
            _vertices[v + 1] = side;
            _vertices[v + 2] = tip - side;
            _vertices[v + 3] = tip + side;

            // Independent flicker, one per feather, with a bright flash at the peaks.
            float flash = Mathf.PerlinNoise((time + _seed) * 9f, i * 3.1f);
            // Any flash above 0.82 already puts alpha over 1.28, so both root and tip clamp to
            // fully opaque.
            float alpha = 0.6f + 0.4f * flash + (flash > 0.82f ? 0.35f : 0f);
            var rootColour = new Color(0.85f, 0.95f, 1f, Mathf.Clamp01(alpha));
            var tipColour = new Color(0.35f, 0.65f, 1f, Mathf.Clamp01(alpha * 0.9f));
            _colours[v] = rootColour; _colours[v + 1] = rootColour; _colours[v + 2] = tipColour; _colours[v + 3] = tipColour;
        }

        if (_mesh != null)
        {
            _mesh.vertices = _vertices;
            _mesh.colors = _colours;
        }
    }

    private void OnDestroy()
    {
        // The mesh belongs to this instance alone, so it is destroyed with it.
        if (_mesh != null) Destroy(_mesh);
    }
}
