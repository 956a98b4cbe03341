/*
 * Turns the live particles of one or more particle systems into a lasting stain mesh draped over
 * the ground. Gather snapshots the particles and sorts them largest first. It keeps up to
 * MostSpots of them that a downward ray can set onto a surface, and Build lays one draped vertex
 * grid per spot, grouping spots that share a texture into one submesh each. Every built stain
 * joins the static Live list, and one persistent Driver object calls Tick each Update (fade-in,
 * weather wash, release fade) and Bias each LateUpdate (nudge toward the camera). Rays, particles,
 * spot lists, mesh buffers and the height cache are static scratch reused by every build, so
 * builds must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimClassObelisk.Fx;
using static ValheimClassObelisk.Marks.StainRules;

namespace ValheimClassObelisk.Marks
{
    internal sealed class KeptStain : MonoBehaviour
    {
        /// <summary>
        /// Weather seconds handed to Washed and Alpha together with each stain's Weather; being
        /// static, a change applies to every stain at its next check.
        /// </summary>
        internal static float WashSeconds = 120f;

        /// <summary>
        /// Distance in world units each stain is moved toward the camera, capped at half the camera
        /// distance. At zero, Bias still runs until every stain that was moved has been put back at
        /// its home position.
        /// </summary>
        internal static float DepthBias;

        /// <summary>
        /// Only the largest this many spots that find a surface are kept; smaller ones are dropped.
        /// </summary>
        private const int MostSpots = 40;
        private const float LeastSize = 0.15f;
        private const float MostSize = 6f;
        /// <summary>
        /// Spot diameter is particle size times this share, clamped between LeastSize and MostSize
        /// in Across.
        /// </summary>
        private const float SizeShare = 1f;
        /// <summary>
        /// Used only when no blood colour is given: the particle colour is multiplied by this, so
        /// it is darker than the splash.
        /// </summary>
        private const float Darken = 0.33f;
        private const float Opacity = 0.75f;
        /// <summary>
        /// With a blood colour, each spot's shade is that colour times this, varied randomly by
        /// plus or minus ShadeVary.
        /// </summary>
        private const float Settled = 0.45f;
        private const float ShadeVary = 0.12f;
        /// <summary>
        /// Lift along the surface normal, and the vertical lift for non-terrain hits, keeping the
        /// mesh just off the surface it lies on.
        /// </summary>
        private const float AboveGround = 0.04f;
        /// <summary>
        /// Spacing of the drape lattice; spots wider than FineUpTo use CoarseCell instead, which
        /// holds vertex counts down on big stains.
        /// </summary>
        private const float LatticeCell = 0.5f;
        private const float CoarseCell = 1f;
        private const float FineUpTo = 3f;
        /// <summary>
        /// A lattice node only snaps to a hit height within this vertical distance of the spot's
        /// plane; the height rays also reach this far past PlaneReach above and below all spots.
        /// </summary>
        private const float LatticeBand = 1.5f;
        /// <summary>
        /// Limit on how far the tilted plane of a spot may rise or fall from the spot's own height.
        /// </summary>
        private const float PlaneReach = 3f;
        private const string Tessellation = "TESSELATION_ON";
        private const float MostRaised = 0.2f;
        /// <summary>
        /// The ground ray starts this far above a spot and runs LookUp plus LookDown, so it can
        /// find a surface slightly above the particle as well as up to 4 units below it.
        /// </summary>
        private const float LookUp = 0.6f;
        private const float LookDown = 4f;
        /// <summary>
        /// Seconds between weather checks; each check adds the elapsed time to Weather when the
        /// stain is exposed.
        /// </summary>
        private const float WeatherLook = 2f;
        private const float RoofLookUp = 0.2f;
        private const float RoofReach = 30f;
        /// <summary>
        /// Seconds after Release over which the stain fades out linearly, and the delay before the
        /// object is destroyed.
        /// </summary>
        private const float RunOut = 15f;

        /// <summary>
        /// During weather checks, vertex alphas are rewritten only if the target alpha moved by at
        /// least this much.
        /// </summary>
        private const float AlphaStep = 0.02f;
        private const int BlobSize = 128;
        /// <summary>
        /// Width, as a share of the blob texture, over which alpha falls to zero at the square's
        /// border.
        /// </summary>
        private const float BlobEdge = 0.06f;
        private const float LightEvery = 1f;

        /// <summary>
        /// Each spot fades in over the particle's remaining time clamped to LeastFadeIn..FadeIn.
        /// </summary>
        private const float FadeIn = 1.5f;
        private const float LeastFadeIn = 0.25f;

        /// <summary>
        /// One material per source particle texture. A texture that could not be copied maps to the
        /// shared blob material, so the copy is not tried again.
        /// </summary>
        private static readonly Dictionary<Texture, Material> Looks = new Dictionary<Texture, Material>();
        /// <summary>
        /// Shared hit buffer for every ray query here; hits beyond its 16 entries are not reported.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private static Material _material;
        private static int _groundMask;
        private static int _roofMask;
        private static int _drapeMask;

        /// <summary>
        /// Height cache for one build: key is a rounded lattice cell, value a slice of
        /// UnderHeights. Cleared at the start of Band and again at the end of Build.
        /// </summary>
        private static readonly Dictionary<long, Slice> Under = new Dictionary<long, Slice>();
        private static readonly List<float> UnderHeights = new List<float>();

        /// <summary>
        /// Particle snapshot buffer; it only grows, to the largest particleCount seen.
        /// </summary>
        private static ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[64];

        private static readonly List<KeyValuePair<float, Spot>> Found = new List<KeyValuePair<float, Spot>>();
        private static readonly List<Spot> Chosen = new List<Spot>();

        private Mesh _mesh;
        /// <summary>
        /// Vertex colours sent to the mesh; their alpha is rewritten by ComeIn and Fade from
        /// _alphas.
        /// </summary>
        private Color32[] _colours;
        /// <summary>
        /// Full alpha of each vertex: the spot opacity, or 0 for lattice nodes that found no
        /// surface, which hides grid parts hanging in the air.
        /// </summary>
        private byte[] _alphas;
        /// <summary>
        /// Last overall strength applied to the vertex alphas.
        /// </summary>
        private float _shown = 1f;
        private float _born;
        /// <summary>
        /// Time of Release, or -1 while the stain has not been released.
        /// </summary>
        private float _releasedAt = -1f;
        /// <summary>
        /// Unshifted position; Shift measures the camera offset from here.
        /// </summary>
        private Vector3 _home;
        private float _nextLook;
        private float _lastWeather;
        /// <summary>
        /// Fade-in seconds per spot; its length is the spot count.
        /// </summary>
        private float[] _fadeFor;

        /// <summary>
        /// This stain's index in Live, or -1 when not registered; OnDestroy's swap-remove keeps the
        /// indices current.
        /// </summary>
        private int _live = -1;
        private static Driver _driver;
        /// <summary>
        /// True while any stain sits away from home, so Bias keeps running one more pass after
        /// DepthBias drops to zero.
        /// </summary>
        private static bool _anyShifted;
        /// <summary>
        /// Once set, later exceptions from Tick and Bias are not logged.
        /// </summary>
        private static bool _tickWarned;

        /// <summary>
        /// Build scratch that only grows; the mesh setters are given explicit counts, so stale data
        /// past the used range is ignored.
        /// </summary>
        private static Vector3[] _vertexBuffer = new Vector3[0];
        private static Vector2[] _uvBuffer = new Vector2[0];
        private static int[] _triangleBuffer = new int[0];

        /// <summary>
        /// Per spot: first vertex index and grid size. A spot's vertices are contiguous, row by row
        /// with x changing fastest.
        /// </summary>
        private int[] _spotFirst;
        private int[] _spotNx;
        private int[] _spotNz;
        private Laid[] _laid;
        private Texture[] _spotLook;
        /// <summary>
        /// Optional blood colour that replaces the particle colours in Colour.
        /// </summary>
        private Color? _blood;
        private bool _fadingIn;
        /// <summary>
        /// Frame of Build; Tick skips the stain on that frame.
        /// </summary>
        private int _builtFrame;
        private bool _shifted;

        /// <summary>
        /// Index-buffer start, index count and material of each submesh, collected in Build.
        /// </summary>
        private static readonly List<int> PartStarts = new List<int>();
        private static readonly List<int> PartCounts = new List<int>();
        private static readonly List<Material> PartMaterials = new List<Material>();

        /// <summary>
        /// Every registered stain, visited by Tick and Bias.
        /// </summary>
        private static readonly List<KeptStain> Live = new List<KeptStain>();
        private static bool _weatherOn;

        /// <summary>
        /// Frame on which _weatherOn was last computed, so WeatherOn runs at most once per frame
        /// for all stains.
        /// </summary>
        private static int _weatherFrame = -1;
        private static int _terrainLayer = -1;
        /// <summary>
        /// Top and length of the downward height rays, and the lift for terrain hits, all set by
        /// Band for the build in progress.
        /// </summary>
        private static float _underTop;
        private static float _underReach;
        private static float _terrainLift;
        private static float _nextLight;

        public bool Paused => true;
        public bool UnderRoof { get; private set; }

        /// <summary>
        /// Weather seconds gathered while not under a roof, added in steps of about WeatherLook.
        /// </summary>
        public float Weather { get; private set; }

        public float Born => _born;
        /// <summary>
        /// Number of spots in the built mesh, not the number of source particles; 0 before Build.
        /// </summary>
        public int Particles => _fadeFor == null ? 0 : _fadeFor.Length;

        /// <summary>
        /// Times the whole gather and build; LastBuildMs is written even when the build returns
        /// null or throws.
        /// </summary>
        public static KeptStain FromSplats(List<ParticleSystem> splats, float splashLeft, Color? blood = null)
        {
            long started = Stopwatch.GetTimestamp();
            try { return Gather(splats, splashLeft, blood); }
            finally
            {
                LastBuildMs = (float)((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
            }
        }

        public static float LastBuildMs { get; private set; }

        /// <summary>
        /// One persistent object drives all stains. LateUpdate runs after every Update of the
        /// frame, so Bias moves stains after the frame's ticks.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private void Update() => KeptStain.Tick();
            private void LateUpdate() => KeptStain.Bias();
        }

        private static KeptStain Gather(List<ParticleSystem> splats, float splashLeft, Color? blood)
        {
            // Without the blood material nothing can be drawn, so no stain is made.
            if (SharedMaterial() == null) return null;

            List<KeyValuePair<float, Spot>> all = Found;
            all.Clear();
            ParticleSystem.Particle[] buffer = _particles;
            foreach (ParticleSystem system in splats)
            {
                if (system == null) continue;
                // Grow the shared buffer so GetParticles can return every particle of this system.
                if (buffer.Length < system.particleCount) _particles = buffer = new ParticleSystem.Particle[system.particleCount];
                int count = system.GetParticles(buffer);
                ParticleSystemRenderer drawn = system.GetComponent<ParticleSystemRenderer>();
                // A particle texture is kept only for single-frame particles; with a texture sheet
                // animation, the spot uses the generated blobs.
                Texture look = drawn != null && drawn.sharedMaterial != null ? drawn.sharedMaterial.mainTexture : null;
                if (system.textureSheetAnimation.enabled) look = null;
                bool worldSpace = system.main.simulationSpace == ParticleSystemSimulationSpace.World;
                // Local-space particle sizes are scaled by the absolute x component of lossyScale
                // only.
                float scale = system.transform.lossyScale.x;
                for (int i = 0; i < count; i++)
                {
                    Vector3 at = worldSpace ? buffer[i].position : system.transform.TransformPoint(buffer[i].position);
                    float size = buffer[i].GetCurrentSize(system) * (worldSpace ? 1f : Mathf.Abs(scale));
                    Color32 colour = buffer[i].GetCurrentColor(system);
                    // A spot's fade-in time is capped by how long the splash still has.
                    float left = Mathf.Min(buffer[i].remainingLifetime, splashLeft);
                    all.Add(new KeyValuePair<float, Spot>(size, new Spot
                    {
                        At = at,
                        Size = size,
                        Colour = colour,
                        Left = left,
                        Spin = buffer[i].rotation,
                        Look = look
                    }));
                }
            }

            // Largest first, so the MostSpots cap keeps the biggest spots. Spots that find no
            // surface are skipped without using up the cap.
            all.Sort((a, b) => b.Key.CompareTo(a.Key));
            List<Spot> chosen = Chosen;
            chosen.Clear();
            for (int j = 0; j < all.Count && chosen.Count < MostSpots; j++)
            {
                Spot spot = all[j].Value;
                if (Ground(ref spot)) chosen.Add(spot);
            }
            if (chosen.Count == 0) return null;

            // The host sits at the largest grounded spot, and the mesh vertices are stored
            // relative to it.
            GameObject host = new GameObject("vwc_blood") { transform = { position = chosen[0].At } };
            try
            {
                KeptStain fx = host.AddComponent<KeptStain>();
                fx._blood = blood;
                fx.Build(chosen);
                return fx;
            }
            catch
            {
                // A failed build destroys the half-made host before the exception is passed on.
                Destroy(host);
                throw;
            }
        }

        /// <summary>
        /// Calling it again has no effect. Strength fades the stain over RunOut seconds, and the
        /// object is destroyed when they end.
        /// </summary>
        public void Release()
        {
            if (_releasedAt >= 0f) return;
            _releasedAt = Time.time;
            Destroy(gameObject, RunOut);
        }

        /// <summary>
        /// Names of the main textures of the renderer's materials, joined by "+", with "-" for a
        /// missing material or texture.
        /// </summary>
        private string Looked()
        {
            MeshRenderer drawn = GetComponent<MeshRenderer>();
            if (drawn == null) return "-";
            List<string> names = new List<string>();
            foreach (Material material in drawn.sharedMaterials)
                names.Add(material != null && material.mainTexture != null ? material.mainTexture.name : "-");
            return string.Join("+", names.ToArray());
        }

        /// <summary>
        /// Debug text for every spot whose world-space XZ bounding box contains place. The box
        /// comes from the current mesh vertices, so it includes any Shift. The colour shown is that
        /// of the spot's first vertex, with its current alpha.
        /// </summary>
        public string SpotsAt(Vector3 place)
        {
            if (_mesh == null || _spotFirst == null) return "";
            Vector3[] vertices = _mesh.vertices;
            Vector2[] uvs = _mesh.uv;
            StringBuilder sb = new StringBuilder();
            for (int spot = 0; spot < _spotFirst.Length; spot++)
            {
                int first = _spotFirst[spot];
                int each = _spotNx[spot] * _spotNz[spot];
                Vector3 low = Vector3.one * float.MaxValue, high = Vector3.one * float.MinValue;
                Vector2 a = Vector2.one * float.MaxValue, b = Vector2.one * float.MinValue;
                for (int i = first; i < first + each; i++)
                {
                    Vector3 w = transform.TransformPoint(vertices[i]);
                    low = Vector3.Min(low, w); high = Vector3.Max(high, w);
                    a = Vector2.Min(a, uvs[i]); b = Vector2.Max(b, uvs[i]);
                }
                if (place.x < low.x || place.x > high.x || place.z < low.z || place.z > high.z) continue;
                sb.Append(" | spot ").Append(spot).Append(' ').Append(_spotLook[spot] != null ? _spotLook[spot].name : "own blobs")
                  .Append(" col ").Append(_colours[first])
                  .Append(" grid ").Append(_spotNx[spot]).Append('x').Append(_spotNz[spot])
                  .Append(" span ").Append((high.x - low.x).ToString("0.00")).Append('x').Append((high.z - low.z).ToString("0.00"))
                  .Append(" y ").Append(low.y.ToString("0.000")).Append("..").Append(high.y.ToString("0.000"))
                  .Append(" uv ").Append(a.ToString("0.00")).Append(b.ToString("0.00"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Debug summary plus the first three spots. A spot's centre is taken as the midpoint of
        /// its first and last grid vertices, and "across" is the diagonal between those corners.
        /// </summary>
        public string Detail()
        {
            if (_mesh == null) return "(no mesh)";
            Vector3[] v = _mesh.vertices;
            StringBuilder sb = new StringBuilder("spots " + Particles + " roof " + UnderRoof + " weather " + Weather.ToString("0")
                + " age " + (Time.time - _born).ToString("0.00") + (_fadingIn ? " coming in" : " in") + " looks " + Looked()
                + " fade " + (_fadeFor != null && _fadeFor.Length > 0
                    ? _fadeFor[0].ToString("0.00") + "-" + _fadeFor[_fadeFor.Length - 1].ToString("0.00") : "-"));
            for (int spot = 0; spot < Particles && spot < 3; spot++)
            {
                int first = _spotFirst[spot];
                int last = first + _spotNx[spot] * _spotNz[spot] - 1;
                Vector3 a = transform.TransformPoint(v[first]), b = transform.TransformPoint(v[last]);
                sb.Append(" [").Append(((a + b) * 0.5f).ToString("0.0")).Append(" across ")
                  .Append(Vector3.Distance(a, b).ToString("0.00")).Append(" col ").Append(_colours[first])
                  .Append(" grid ").Append(_spotNx[spot]).Append('x').Append(_spotNz[spot]).Append(']');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Casts down from LookUp above the spot and takes the nearest hit, skipping colliders
        /// whose rigidbody has a KeptBody parent. The spot then moves onto the hit, raised
        /// AboveGround along its normal. For example, a spot at y 10 over flat ground at 9.5 gives
        /// a ray from 10.6 and a hit 1.1 away, so At.y becomes 9.54. Returns false when nothing
        /// usable is hit.
        /// </summary>
        private static bool Ground(ref Spot spot)
        {
            // A mask of 0 means not yet looked up.
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            int found = Physics.RaycastNonAlloc(spot.At + Vector3.up * LookUp, Vector3.down, Hits, LookUp + LookDown,
                _groundMask, QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < found; i++)
            {
                Rigidbody rb = Hits[i].collider != null ? Hits[i].collider.attachedRigidbody : null;
                if (rb != null && rb.GetComponentInParent<KeptBody>() != null) continue;
                // The hits are scanned for the smallest distance instead of taking the first
                // entry.
                if (best < 0 || Hits[i].distance < Hits[best].distance) best = i;
            }
            if (best < 0) return false;
            spot.At = Hits[best].point + Hits[best].normal * AboveGround;
            spot.Normal = Hits[best].normal;
            return true;
        }

        private void Build(List<Spot> spots)
        {
            // Spots that share a texture must be next to each other so each texture becomes one
            // submesh; the null texture sorts as id 0.
            spots.Sort((a, b) => LookId(a.Look).CompareTo(LookId(b.Look)));
            _spotFirst = new int[spots.Count];
            _spotNx = new int[spots.Count];
            _spotNz = new int[spots.Count];
            _spotLook = new Texture[spots.Count];
            _laid = new Laid[spots.Count];
            // Must run before Lay: the height rays in HeightsAt use the top, reach and lift that
            // Band sets.
            Band(spots);

            int vertices = 0, triangles = 0;
            // Counts vertices and indices ahead of time. A 6x6 grid adds 36 vertices and 5*5*6 =
            // 150 triangle indices.
            for (int s = 0; s < spots.Count; s++)
            {
                _laid[s] = Measure(spots[s]);
                _spotFirst[s] = vertices;
                _spotNx[s] = _laid[s].Nx;
                _spotNz[s] = _laid[s].Nz;
                _spotLook[s] = spots[s].Look;
                vertices += _spotNx[s] * _spotNz[s];
                triangles += (_spotNx[s] - 1) * (_spotNz[s] - 1) * 6;
            }

            if (_vertexBuffer.Length < vertices) { _vertexBuffer = new Vector3[vertices]; _uvBuffer = new Vector2[vertices]; }
            if (_triangleBuffer.Length < triangles) _triangleBuffer = new int[triangles];
            Vector3[] v = _vertexBuffer;
            Vector2[] u = _uvBuffer;
            int[] t = _triangleBuffer;
            // Vertices are stored relative to the host, which lets Shift move the whole stain by
            // moving the transform.
            Vector3 origin = transform.position;
            _colours = new Color32[vertices];
            _alphas = new byte[vertices];
            _fadeFor = new float[spots.Count];
            PartStarts.Clear(); PartCounts.Clear(); PartMaterials.Clear();
            int corners = 0;
            // Each run of spots with the same texture becomes one submesh, with its range in the
            // index buffer and its material.
            for (int s = 0; s < spots.Count;)
            {
                Texture look = spots[s].Look;
                int end = s;
                while (end < spots.Count && spots[end].Look == look) end++;
                int first = corners;
                for (; s < end; s++)
                {
                    Lay(spots[s], s, v, u, origin);
                    // Knit returns the next free index, so the index ranges of the spots follow
                    // one another.
                    corners = Knit(_spotFirst[s], _spotNx[s], _spotNz[s], t, corners);
                }
                PartStarts.Add(first);
                PartCounts.Add(corners - first);
                PartMaterials.Add(MaterialFor(look));
            }

            _mesh = new Mesh { name = "vwc_blood" };
            _mesh.MarkDynamic();
            // 16-bit indices can only address 65535 vertices.
            if (vertices > 65535) _mesh.indexFormat = IndexFormat.UInt32;
            _mesh.SetVertices(v, 0, vertices);
            _mesh.SetUVs(0, u, 0, vertices);
            _mesh.colors32 = _colours;
            _mesh.subMeshCount = PartStarts.Count;
            for (int part = 0; part < PartStarts.Count; part++)
                _mesh.SetTriangles(t, PartStarts[part], PartCounts[part], part, true);
            _mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer drawn = gameObject.AddComponent<MeshRenderer>();
            drawn.sharedMaterials = PartMaterials.ToArray();
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            drawn.lightProbeUsage = LightProbeUsage.Off;
            drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;

            _born = Time.time;
            _lastWeather = Time.time;
            // The stain starts invisible; ComeIn raises each spot over its own fade time.
            _shown = 0f;
            _fadingIn = true;
            _home = transform.position;
            UnderRoof = Roofed(transform.position + Vector3.up * RoofLookUp);
            // Drop the per-build data: the layouts are no longer needed, and the height cache only
            // holds for this build's ray window.
            _laid = null;
            Under.Clear();
            UnderHeights.Clear();
            _builtFrame = Time.frameCount;
            _live = Live.Count;
            Live.Add(this);
            Drive();
        }

        /// <summary>
        /// Spot diameter. A size of 0.05 becomes 0.15, and a size of 10 becomes 6.
        /// </summary>
        private static float Across(Spot spot)
        {
            return Mathf.Clamp(spot.Size * SizeShare, LeastSize, MostSize);
        }

        /// <summary>
        /// Layout of one spot: tangent axes U and V, half width, lattice origin X0/Z0, cell size,
        /// and node counts.
        /// </summary>
        private struct Laid
        {
            public Vector3 U, V;
            public float Half, X0, Z0, Cell;
            public int Nx, Nz;
        }

        private struct Slice
        {
            public int First;
            public int Count;
        }

        private struct Spot
        {
            public Vector3 At;
            public Vector3 Normal;
            public float Size;
            public Color32 Colour;
            public float Left;
            public float Spin;
            public Texture Look;
        }

        private static int LookId(Texture look)
        {
            return look != null ? look.GetInstanceID() : 0;
        }

        /// <summary>
        /// Sets the vertical window for the height rays. For spots at y 10 to 12, rays start at 12
        /// + 3 + 1.5 = 16.5 and reach 16.5 - (10 - 4.5) = 11. The terrain lift is sampled once, at
        /// the first spot.
        /// </summary>
        private static void Band(List<Spot> spots)
        {
            Under.Clear();
            UnderHeights.Clear();
            float top = float.MinValue, low = float.MaxValue;
            foreach (Spot spot in spots) { top = Mathf.Max(top, spot.At.y); low = Mathf.Min(low, spot.At.y); }
            _underTop = top + PlaneReach + LatticeBand;
            _underReach = _underTop - (low - PlaneReach - LatticeBand);
            _terrainLift = AboveGround + Raised(spots.Count > 0 ? spots[0].At : Vector3.zero);
        }

        /// <summary>
        /// With the global tessellation keyword on, returns the terrain material's _Displacement
        /// clamped to 0..MostRaised, so the stain clears displaced ground. Otherwise it returns 0.
        /// </summary>
        private static float Raised(Vector3 at)
        {
            if (!Shader.IsKeywordEnabled(Tessellation)) return 0f;
            Heightmap land = Heightmap.FindHeightmap(at);
            MeshRenderer drawn = land != null ? land.GetComponent<MeshRenderer>() : null;
            Material ground = drawn != null ? drawn.sharedMaterial : null;
            if (ground == null || !ground.HasProperty("_Displacement")) return 0f;
            return Mathf.Clamp(ground.GetFloat("_Displacement"), 0f, MostRaised);
        }

        /// <summary>
        /// Builds a tangent frame on the surface, turns it by the particle's spin around the
        /// normal, and takes the axis-aligned XZ extent of the turned square. For a half width of 1
        /// turned 45 degrees on flat ground, the X extent is 1 * (0.707 + 0.707) = 1.414 each way.
        /// LatticeSpan then turns each extent into a lattice origin and node count.
        /// </summary>
        private static Laid Measure(Spot spot)
        {
            Vector3 flat = Vector3.ProjectOnPlane(Vector3.right, spot.Normal);
            // When the normal lies along world X, projecting Vector3.right gives almost nothing,
            // so forward is used instead.
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.ProjectOnPlane(Vector3.forward, spot.Normal);
            Laid laid = new Laid { Half = Across(spot) * 0.5f, Cell = Across(spot) > FineUpTo ? CoarseCell : LatticeCell };
            laid.U = Quaternion.AngleAxis(spot.Spin, spot.Normal) * flat.normalized;
            laid.V = Vector3.Cross(spot.Normal, laid.U).normalized;
            float across = laid.Half * (Mathf.Abs(laid.U.x) + Mathf.Abs(laid.V.x));
            float along = laid.Half * (Mathf.Abs(laid.U.z) + Mathf.Abs(laid.V.z));
            LatticeSpan(spot.At.x - across, spot.At.x + across, laid.Cell, out laid.X0, out laid.Nx);
            LatticeSpan(spot.At.z - along, spot.At.z + along, laid.Cell, out laid.Z0, out laid.Nz);
            return laid;
        }

        /// <summary>
        /// Drops every lattice node onto a surface height. UVs come from projecting the node onto U
        /// and V, scaled so the spot's square maps to 0..1; the corners of the axis-aligned box
        /// fall outside that range. Colours start at alpha 0, and the full alpha goes into _alphas.
        /// </summary>
        private void Lay(Spot spot, int s, Vector3[] vertices, Vector2[] uvs, Vector3 origin)
        {
            Laid laid = _laid[s];
            Color32 colour = Colour(spot);
            _fadeFor[s] = Mathf.Clamp(spot.Left, LeastFadeIn, FadeIn);
            int first = _spotFirst[s];
            for (int z = 0; z < laid.Nz; z++)
                for (int x = 0; x < laid.Nx; x++)
                {
                    Vector3 world;
                    bool inside = OnGround(laid.X0 + x * laid.Cell, laid.Z0 + z * laid.Cell, spot, out world);
                    Vector3 from = world - spot.At;
                    float across = Vector3.Dot(from, laid.U) / (laid.Half * 2f) + 0.5f;
                    float along = Vector3.Dot(from, laid.V) / (laid.Half * 2f) + 0.5f;
                    int at = first + z * laid.Nx + x;
                    vertices[at] = world - origin;
                    uvs[at] = new Vector2(across, along);
                    _colours[at] = new Color32(colour.r, colour.g, colour.b, 0);
                    _alphas[at] = inside ? colour.a : (byte)0;
                }
        }

        /// <summary>
        /// Height of the spot's plane at x,z: y = At.y - (nx*dx + nz*dz) / ny, with ny floored at
        /// 0.2 and the result clamped to PlaneReach. The cached hit height closest to that plane
        /// within LatticeBand wins. On flat ground, hits 0.04 below and 2 above give the first.
        /// With no hit in range, the plane height is used and false is returned.
        /// </summary>
        private static bool OnGround(float x, float z, Spot spot, out Vector3 point)
        {
            Vector3 n = spot.Normal;
            float plane = spot.At.y - (n.x * (x - spot.At.x) + n.z * (z - spot.At.z)) / Mathf.Max(0.2f, n.y);
            plane = Mathf.Clamp(plane, spot.At.y - PlaneReach, spot.At.y + PlaneReach);
            float y = plane;
            float gap = LatticeBand;
            bool under = false;

            Slice slice = HeightsAt(x, z);
            for (int i = slice.First; i < slice.First + slice.Count; i++)
            {
                float under0 = UnderHeights[i];
                float d = Mathf.Abs(under0 - plane);
                if (d > gap) continue;
                gap = d;
                y = under0;
                under = true;
            }

            point = new Vector3(x, y, z);
            return under;
        }

        /// <summary>
        /// The cache key packs the rounded x cell into the high 32 bits and XORs in the z cell as
        /// an unsigned value. The ray is cast at the first x,z asked for in a cell, and later
        /// points in that cell reuse those heights.
        /// </summary>
        private static Slice HeightsAt(float x, float z)
        {
            long cell = ((long)Mathf.RoundToInt(x / LatticeCell) << 32) ^ (uint)Mathf.RoundToInt(z / LatticeCell);
            if (Under.TryGetValue(cell, out Slice known)) return known;

            // Unlike the ground mask in Ground, this mask leaves out the Default layer.
            if (_drapeMask == 0)
                _drapeMask = LayerMask.GetMask("static_solid", "Default_small", "piece", "terrain");
            Vector3 above = new Vector3(x, _underTop, z);
            int found = Physics.RaycastNonAlloc(above, Vector3.down, Hits, _underReach, _drapeMask, QueryTriggerInteraction.Ignore);
            if (_terrainLayer < 0) _terrainLayer = LayerMask.NameToLayer("terrain");
            known = new Slice { First = UnderHeights.Count, Count = found };
            for (int i = 0; i < found; i++)
            {
                Collider hit = Hits[i].collider;
                bool ground = hit != null && hit.gameObject.layer == _terrainLayer;
                float lift = ground ? _terrainLift : AboveGround;
                // The lift is divided by the hit normal's y, floored at 0.5, so on slopes the
                // vertical lift grows, up to double at a normal y of 0.5.
                UnderHeights.Add(Hits[i].point.y + lift / Mathf.Max(0.5f, Hits[i].normal.y));
            }
            Under[cell] = known;
            return known;
        }

        /// <summary>
        /// Alpha is Opacity * 255 = 191.25, rounded to 191. Without blood, the particle colour is
        /// scaled by Darken. With blood, the colour is scaled by Settled times a random 0.88 to
        /// 1.12, which is drawn again for each spot.
        /// </summary>
        private Color32 Colour(Spot spot)
        {
            byte opacity = (byte)Mathf.RoundToInt(Opacity * 255f);
            if (!_blood.HasValue) return new Color32(
                (byte)(spot.Colour.r * Darken), (byte)(spot.Colour.g * Darken), (byte)(spot.Colour.b * Darken), opacity);
            Color shade = _blood.Value * (Settled * UnityEngine.Random.Range(1f - ShadeVary, 1f + ShadeVary));
            return new Color32(
                (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(shade.r)),
                (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(shade.g)),
                (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(shade.b)), opacity);
        }

        /// <summary>
        /// Two triangles per grid cell, wound a-c-b and b-c-d, with c one row further in z. A grid
        /// only one node wide in either direction adds none.
        /// </summary>
        private static int Knit(int first, int nx, int nz, int[] triangles, int t)
        {
            for (int z = 0; z < nz - 1; z++)
                for (int x = 0; x < nx - 1; x++)
                {
                    int a = first + z * nx + x, b = a + 1, c = a + nx, d = c + 1;
                    triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                    triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
                }
            return t;
        }

        /// <summary>
        /// Casts up RoofReach from the point. Any hit that is not part of a KeptBody or a Character
        /// counts as a roof. It is checked once, at build.
        /// </summary>
        private static bool Roofed(Vector3 at)
        {
            if (_roofMask == 0)
                _roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            int found = Physics.RaycastNonAlloc(at, Vector3.up, Hits, RoofReach, _roofMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider hit = Hits[i].collider;
                if (hit == null) continue;
                if (hit.GetComponentInParent<KeptBody>() == null && hit.GetComponentInParent<Character>() == null) return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the stain along the line to the camera by DepthBias, but never more than half the
        /// distance. At 0.1 with the camera 10 away, it moves 0.1. Within 0.01 of the camera it
        /// stays home.
        /// </summary>
        private void Shift()
        {
            Camera camera = Utils.GetMainCamera();
            Vector3 away = camera != null ? camera.transform.position - _home : Vector3.zero;
            float span = away.magnitude;
            Vector3 moved = span > 0.01f ? _home + away * (Mathf.Min(DepthBias, span * 0.5f) / span) : _home;
            transform.position = moved;
            _shifted = moved != _home;
        }

        /// <summary>
        /// Swap-remove from Live: the last stain takes this slot and gets its index. The reference
        /// check skips a stale index.
        /// </summary>
        private void OnDestroy()
        {
            if (_live >= 0 && _live < Live.Count && ReferenceEquals(Live[_live], this))
            {
                int last = Live.Count - 1;
                KeptStain moved = Live[last];
                Live[_live] = moved;
                moved._live = _live;
                Live.RemoveAt(last);
            }
            _live = -1;
            // The mesh was made at runtime, so it is destroyed together with the stain.
            if (_mesh != null) Destroy(_mesh);
        }

        private static void Drive()
        {
            if (_driver == null)
            {
                GameObject host = new GameObject("vwc_blood_driver");
                DontDestroyOnLoad(host);
                _driver = host.AddComponent<Driver>();
            }
        }

        /// <summary>
        /// Light is throttled to once per LightEvery. Each stain's work is wrapped separately, so
        /// one failing stain does not stop the others.
        /// </summary>
        private static void Tick()
        {
            if (Live.Count == 0) return;
            Light();
            int frame = Time.frameCount;
            for (int i = 0; i < Live.Count; i++)
            {
                KeptStain one = Live[i];
                // The Unity null check also skips destroyed stains, and stains built this frame
                // are skipped.
                if (one == null || one._builtFrame == frame) continue;
                try { one.Look(); }
                catch (Exception ex) { Warn(ex); }
            }
        }

        private static void Bias()
        {
            // Nothing to do when biasing is off and no stain is away from home.
            if (DepthBias <= 0f && !_anyShifted) return;
            bool any = false;
            for (int i = 0; i < Live.Count; i++)
            {
                KeptStain one = Live[i];
                if (one == null || one._mesh == null) continue;
                if (DepthBias <= 0f && !one._shifted) continue;
                try { one.Shift(); }
                catch (Exception ex) { Warn(ex); }
                any |= one._shifted;
            }
            _anyShifted = any;
        }

        private static void Warn(Exception ex)
        {
            if (_tickWarned) return;
            _tickWarned = true;
            Jotunn.Logger.LogWarning("[Marks] a blood spot could not be looked after: " + ex.Message);
        }

        /// <summary>
        /// Every frame it advances the fade-in, or, once released, follows Strength when it moved
        /// by 0.005 or more. Every WeatherLook seconds it adds weather time, destroys the stain
        /// when Washed says so, and rewrites alphas if they are off by AlphaStep.
        /// </summary>
        private void Look()
        {
            if (_mesh == null) return;
            if (_fadingIn) ComeIn();
            else if (_releasedAt >= 0f)
            {
                float settled = Strength();
                if (Mathf.Abs(settled - _shown) >= 0.005f) Fade(settled);
            }
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + WeatherLook;

            // The step is the time since the last check, so the first check counts from build
            // time.
            float step = Time.time - _lastWeather;
            _lastWeather = Time.time;
            if (!UnderRoof && WeatherNow()) Weather += step;
            if (Washed(Weather, WashSeconds)) { Destroy(gameObject); return; }

            float alpha = Strength();
            if (!_fadingIn && Mathf.Abs(alpha - _shown) >= AlphaStep) Fade(alpha);
        }

        /// <summary>
        /// Weather alpha from Alpha, times a linear release falloff. Six seconds after Release,
        /// with RunOut 15, the factor is 0.6.
        /// </summary>
        private float Strength()
        {
            float alpha = Alpha(Weather, WashSeconds);
            if (_releasedAt >= 0f) alpha *= Mathf.Clamp01(1f - (Time.time - _releasedAt) / RunOut);
            return alpha;
        }

        /// <summary>
        /// Each spot's vertices get its full alpha times the current strength times Appear at its
        /// own fade time. Fading in ends once the elapsed time has passed every spot's fade time.
        /// </summary>
        private void ComeIn()
        {
            float now = Time.time - _born;
            float ceiling = Strength();
            bool all = true;
            for (int spot = 0; spot < _fadeFor.Length; spot++)
            {
                float fraction = ceiling * Appear(now, _fadeFor[spot]);
                all &= now >= _fadeFor[spot];
                int first = _spotFirst[spot];
                int vertices = first + _spotNx[spot] * _spotNz[spot];
                for (int at = first; at < vertices; at++)
                    _colours[at].a = (byte)Mathf.RoundToInt(_alphas[at] * fraction);
            }
            _mesh.colors32 = _colours;
            _shown = ceiling;
            _fadingIn = !all;
        }

        private static bool WeatherNow()
        {
            if (_weatherFrame != Time.frameCount)
            {
                _weatherFrame = Time.frameCount;
                _weatherOn = WeatherOn();
            }
            return _weatherOn;
        }

        /// <summary>
        /// Weather counts when EnvMan reports wet, or when the current environment's name contains
        /// "Snow", ignoring case.
        /// </summary>
        private static bool WeatherOn()
        {
            if (EnvMan.instance == null) return false;
            if (EnvMan.IsWet()) return true;
            EnvSetup environment = EnvMan.instance.GetCurrentEnvironment();
            return environment != null && environment.m_name != null
                && environment.m_name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Scales every vertex's full alpha by one strength and uploads all colours.
        /// </summary>
        private void Fade(float alpha)
        {
            for (int at = 0; at < _colours.Length; at++)
                _colours[at].a = (byte)Mathf.RoundToInt(_alphas[at] * alpha);
            _mesh.colors32 = _colours;
            _shown = alpha;
        }

        /// <summary>
        /// Brightest ambient channel times 1.2, clamped to 0.1..0.9, set as _Intensity on the
        /// shared material and on each per-texture material. Ambient (0.3, 0.4, 0.5) gives 0.6.
        /// </summary>
        private static void Light()
        {
            if (Time.time < _nextLight) return;
            _nextLight = Time.time + LightEvery;
            Color light = RenderSettings.ambientLight;
            float bright = Mathf.Clamp(Mathf.Max(light.r, Mathf.Max(light.g, light.b)) * 1.2f, 0.1f, 0.9f);
            if (_material != null) _material.SetFloat("_Intensity", bright);
            foreach (Material made in Looks.Values)
                if (made != null) made.SetFloat("_Intensity", bright);
        }

        private static Material MaterialFor(Texture look)
        {
            Material carrier = SharedMaterial();
            // Spots without a texture, and every spot when no material exists, use the shared blob
            // material.
            if (look == null || carrier == null) return carrier;

            if (!Looks.TryGetValue(look, out Material made) || made == null || made.mainTexture == null)
            {
                Texture2D rimmed = Rimmed(look);
                if (rimmed == null) { Looks[look] = carrier; return carrier; }
                made = new Material(carrier)
                {
                    name = "vwc_blood_spot_" + look.name,
                    mainTexture = rimmed
                };
                Looks[look] = made;
                // Resetting the timer makes the next Light call set _Intensity on the new
                // material.
                _nextLight = 0f;
            }
            return made;
        }

        /// <summary>
        /// Copies the texture through a temporary render target, so the source need not be
        /// readable. It then clears alpha on a one-pixel border of each mip level at least 8 pixels
        /// wide. With clamped wrapping, the UVs outside 0..1 at grid corners then sample
        /// transparency, not stretched edge pixels.
        /// </summary>
        private static Texture2D Rimmed(Texture look)
        {
            int width = Mathf.Max(4, look.width), height = Mathf.Max(4, look.height);
            RenderTexture staging = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(look, staging);
                RenderTexture.active = staging;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, true)
                {
                    name = "vwc_blood_spot_" + look.name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                // Mips are generated first, and the border is then cleared in each level.
                copy.Apply(true, false);
                for (int level = 0; level < copy.mipmapCount; level++)
                {
                    int w = Mathf.Max(1, width >> level), h = Mathf.Max(1, height >> level);
                    if (w < 8 || h < 8) break;
                    Color32[] pixels = copy.GetPixels32(level);
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            if (x == 0 || y == 0 || x == w - 1 || y == h - 1) pixels[y * w + x].a = 0;
                    copy.SetPixels32(pixels, level);
                }
                // Upload without regenerating mips, and make the copy non-readable.
                copy.Apply(false, true);
                return copy;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[Marks] blood spot texture " + look.name + " not copied: " + ex.Message);
                if (copy != null) Destroy(copy);
                return null;
            }
            finally
            {
                // The previously active render target is restored and the temporary released,
                // whether or not the copy worked.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(staging);
            }
        }

        /// <summary>
        /// The shared material is rebuilt when it is missing or has lost its texture, and its
        /// intensity is set at once.
        /// </summary>
        private static Material SharedMaterial()
        {
            if (_material != null && _material.mainTexture != null) return _material;

            Material asset = FxAssets.Mat("__blood_spot", false, 1f);
            if (asset == null) return null;
            _material = new Material(asset) { name = "vwc_blood_spot", mainTexture = Blobs() };
            _nextLight = 0f;
            Light();
            return _material;
        }

        /// <summary>
        /// Generates the default spot texture from a fixed seed, so it comes out the same every
        /// run. The main blob has radius 0.27 plus four sine waves around the angle (frequency 2 to
        /// 7, amplitude 0.015 to 0.065), with a soft 0.025 edge. Three to six droplets sit 0.3 to
        /// 0.4 from the centre, each 0.015 to 0.05 across. Gray runs from 0.8 at the centre to 1 at
        /// the rim.
        /// </summary>
        private static Texture2D Blobs()
        {
            const int s = BlobSize;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, true)
            {
                name = "vwc_blood_blobs",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            System.Random rng = new System.Random(1095);
            float[,] waves = new float[4, 3];
            for (int w = 0; w < 4; w++)
            {
                waves[w, 0] = 2 + rng.Next(6);
                waves[w, 1] = (float)(rng.NextDouble() * Math.PI * 2);
                waves[w, 2] = 0.015f + (float)rng.NextDouble() * 0.05f;
            }
            int blobs = 3 + rng.Next(4);
            Vector3[] offs = new Vector3[blobs];
            for (int i = 0; i < blobs; i++)
            {
                float a = (float)(rng.NextDouble() * Math.PI * 2);
                float d = 0.3f + (float)rng.NextDouble() * 0.1f;
                offs[i] = new Vector3(Mathf.Cos(a) * d, Mathf.Sin(a) * d, 0.015f + (float)rng.NextDouble() * 0.035f);
            }
            Color32[] colour = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float px = (x + 0.5f) / s - 0.5f, py = (y + 0.5f) / s - 0.5f;
                    float radius = Mathf.Sqrt(px * px + py * py);
                    float angle = Mathf.Atan2(py, px);
                    float bleed = 0.27f;
                    for (int w = 0; w < 4; w++) bleed += waves[w, 2] * Mathf.Sin(waves[w, 0] * angle + waves[w, 1]);
                    float fill = Mathf.Clamp01((bleed - radius) / 0.025f);
                    for (int i = 0; i < blobs; i++)
                    {
                        float d = Mathf.Sqrt((px - offs[i].x) * (px - offs[i].x) + (py - offs[i].y) * (py - offs[i].y));
                        fill = Mathf.Max(fill, Mathf.Clamp01((offs[i].z - d) / 0.012f));
                    }
                    // Alpha falls to zero within BlobEdge of the square's border, for the same
                    // clamped-UV reason as Rimmed.
                    fill *= Mathf.Clamp01((0.5f - Mathf.Max(Mathf.Abs(px), Mathf.Abs(py))) / BlobEdge);
                    byte gray = (byte)Mathf.RoundToInt(255f * Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(radius / Mathf.Max(0.01f, bleed))));
                    colour[y * s + x] = new Color32(gray, gray, gray, (byte)Mathf.RoundToInt(fill * 255f));
                }
            t.SetPixels32(colour);
            t.Apply(true, true);
            return t;
        }
    }
}
