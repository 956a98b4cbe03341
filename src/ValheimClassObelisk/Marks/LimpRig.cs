/*
 * Turns a dead creature into a physics body by one of two routes. Build copies the creature's
 * visual, or a stripped copy cached earlier by Prepare, and removes everything but geometry and
 * particles. It then adds rigidbodies, colliders and character joints as a humanoid rig, a bone
 * chain, a bone tree or a single box, all under an inactive holder, before moving the model under
 * the caller's body. BuildEcto instead builds a mound or puddle mesh with one box body and
 * particle effects. Both read the ragdoll template once into static fields, and Parts.Finish
 * shares its mass out by weight. A second set of static maps holds the frozen bounds of resting
 * bodies' skinned meshes until WakeSkins restores them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// Builds a limp physics body out of a dead creature's own visual.  Its scene instance is copied, stripped
    /// down to meshes and bones, and jointed along its bones.  A biped gets five parts by its humanoid bone names.
    /// Anything else gets a chain or a tree of parts read off its hierarchy, or one box where neither fits.
    ///
    /// The parts take their layer, mass, damping, physics material and joint projection from Valheim's draugr
    /// ragdoll template.
    /// </summary>
    internal static class LimpRig
    {
        /// <summary>
        /// Prefab fetched through ZNetScene in ReadTemplate; its rigidbodies give the parts their
        /// layer and summed mass, and its first collider and joint give the physics material and
        /// projection flag.
        /// </summary>
        private const string TemplateName = "Draugr_ragdoll";

        /// <summary>Most parts a chain of bones is split into.</summary>
        private const int ChainParts = 16;

        /// <summary>Most parts a tree of bones is jointed into.</summary>
        private const int MostTreeParts = 18;

        /// <summary>Most parts the limbs coming off a chain get between them.</summary>
        private const int MostSideParts = 6;

        private const float SideShare = 0.1f;

        /// <summary>Skin points read at most: the mesh's vertices are thinned to this.</summary>
        private const int MostSkinPoints = 6000;

        /// <summary>Fewest skin points a part is fitted round; with fewer it falls back to a share of its length.</summary>
        private const int LeastSkinPoints = 12;

        /// <summary>Which of the sorted skin distances round a part is taken as its radius.</summary>
        private const float SkinShare = 0.55f;

        /// <summary>How far from a part's line, as a share of its length, skin still counts for it.</summary>
        private const float FitReach = 0.8f;

        /// <summary>The least of that reach, in metres.</summary>
        private const float FitReachLeast = 0.3f;

        /// <summary>Widest a fitted part gets, as a share of its length.</summary>
        private const float FitMostOfLength = 0.75f;

        /// <summary>Least damping a part gets.</summary>
        private const float LinearDamping = 0.05f;

        /// <summary>
        /// Least angular damping a part gets; Finish gives each part the larger of this and the
        /// template body's own angular damping.
        /// </summary>
        private const float AngularDamping = 0.8f;

        /// <summary>Solver iterations per part.</summary>
        private const int SolverPasses = 12;

        /// <summary>
        /// Solver velocity iterations per part, set in Finish beside SolverPasses.
        /// </summary>
        private const int SolverVelocityPasses = 4;

        /// <summary>Fastest a part may spin, rad/s, and fastest it may be pushed out of another collider.</summary>
        private const float MostSpin = 10f;

        private const float MostPushOut = 2f;

        /// <summary>Share of a model's size that lies between two parts of a tree.</summary>
        private const float TreeStep = 0.12f;

        /// <summary>Mass of the whole body where the template gives none.</summary>
        private const float DefaultMass = 20f;

        /// <summary>
        /// Smallest collider radius in metres; it also sets the tree's least step (five times it,
        /// 0.05 m) and pads a fitted radius cap.
        /// </summary>
        private const float MinPart = 0.01f;

        private const float ThinnestPart = 0.01f;

        /// <summary>
        /// Rings of the mound mesh; with EctoSegments the mound has 1 + 7 × 24 = 169 vertices.
        /// </summary>
        private const int EctoRings = 7;

        /// <summary>
        /// Spokes round the mound, each with its own random reach in EctoMound.
        /// </summary>
        private const int EctoSegments = 24;

        /// <summary>
        /// Rings of the puddle mesh; with PuddleSegments it has 1 + 8 × 48 = 385 vertices.
        /// </summary>
        private const int PuddleRings = 8;

        /// <summary>
        /// Spokes round the puddle; more than the mound's so its waved outline stays smooth.
        /// </summary>
        private const int PuddleSegments = 48;

        /// <summary>
        /// Share of its width and depth a wide pool's pad keeps in LevelPool; a narrow pool keeps
        /// all of it.
        /// </summary>
        private const float PoolFoot = 0.4f;

        private const float BonemassPoolDepth = 0.1f;

        private const float PuddleGlow = 0.5f;

        private const float PuddleSolid = 0.8f;

        private const float SleepPad = 0.02f;

        private const float SeenSlack = 0.2f;

        /// <summary>
        /// Layer the parts are put on; -1 until ReadTemplate has read the template, so it doubles
        /// as the flag that stops the template being read again.
        /// </summary>
        private static int _layer = -1;

        /// <summary>
        /// Whole-body mass that Finish shares among the parts: the template's rigidbody masses
        /// summed, or DefaultMass where there is no template or the sum is not positive.
        /// </summary>
        private static float _mass = DefaultMass;

        /// <summary>
        /// The template's first rigidbody; Finish copies its interpolation, collision detection and
        /// damping floors. Null until a template with rigidbodies is read.
        /// </summary>
        private static Rigidbody _templateBody;

        /// <summary>The template's collider, whose physics material every part takes.</summary>
        private static Collider _templateCollider;

        /// <summary>
        /// Whether the template's first character joint projects; every joint Parts makes copies
        /// it.
        /// </summary>
        private static bool _projection;

        /// <summary>Stripped copies of each creature's visual, made once and kept under an inactive parent.</summary>
        private static readonly Dictionary<string, GameObject> Stripped = new Dictionary<string, GameObject>();

        /// <summary>
        /// Parent of the cached copies, made lazily, inactive and kept across scene loads, so
        /// copies under it neither run nor get unloaded.
        /// </summary>
        private static GameObject _templates;

        /// <summary>
        /// Makes and keeps a stripped copy of a creature's visual, so that a body built for it later copies that
        /// rather than stripping a new one.
        /// </summary>
        internal static void Prepare(Transform visual)
        {
            GameObject stripped;
            // Nothing to do for a null visual or where a live copy is already cached under the
            // root's name; a destroyed copy compares equal to null and is made again. Every visual
            // under one root name shares a single copy.
            if (visual == null || Stripped.TryGetValue(visual.root.name, out stripped) && stripped != null)
            {
                return;
            }
            if (_templates == null)
            {
                // Made inactive before any copy is instantiated under it, so the copy's components
                // never wake.
                _templates = new GameObject("vwc_limp_templates");
                _templates.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templates);
            }
            // The copy keeps the visual's local pose under the inactive parent and is stripped
            // there, once, instead of on every death.
            stripped = UnityEngine.Object.Instantiate<GameObject>(visual.gameObject, _templates.transform, false);
            stripped.name = visual.name;
            Strip(stripped);
            Stripped[visual.root.name] = stripped;
        }

        /// <summary>
        /// Makes a limp body for a creature under body: copies the cached stripped visual or the
        /// live one, scales it, rigs it as shape asks, and where that fails gives it one box. The
        /// parts are then weighted, layered, placed at body's world pose, lifted out of the ground
        /// and handed to body. Everything is built under an inactive holder so no rigidbody
        /// simulates before it is placed.
        /// </summary>
        public static void Build(Transform visual, Transform body, LimpShape shape, float scale)
        {
            // Reads the template on the first call only; later calls return at once once the layer
            // is set.
            ReadTemplate();
            // The holder is inactive from the start so rigidbodies added to the copy do not
            // simulate at the world origin while the rig is built.
            var holder = new GameObject("vwc_limp_hold");
            holder.SetActive(false);
            try
            {
                GameObject stripped;
                // A cached copy is used only when one is alive; otherwise the live visual is
                // copied and stripped below.
                bool prepared = Stripped.TryGetValue(visual.root.name, out stripped) && stripped != null;
                var model = UnityEngine.Object.Instantiate<GameObject>(prepared ? stripped : visual.gameObject, holder.transform, false);
                model.name = visual.name;
                // Scale is set before rigging, so bone positions, lossy scales and baked skin read
                // by the fitting already include it.
                model.transform.localScale = Vector3.one * scale;

                // The humanoid map is read off the original visual, because Strip destroys the
                // copy's Animator and a cached copy has none.
                var human = HumanMap(visual);
                if (!prepared)
                {
                    Strip(model);
                }
                var parts = new Parts();
                bool limp;
                // Any shape not named here is rigged as a tree by Hub.
                switch (shape)
                {
                    // A humanoid shape on a model without a humanoid avatar falls through to the
                    // single box.
                    case LimpShape.Humanoid: limp = human != null && parts.Humanoid(model.transform, human); break;
                    case LimpShape.Chain: limp = parts.Chain(model.transform); break;
                    case LimpShape.Stiff: limp = false; break;
                    default: limp = parts.Hub(model.transform); break;
                }
                // Every failed rig, and Stiff by choice, ends as one box; only a failed rig is
                // logged.
                if (!limp)
                {
                    if (shape != LimpShape.Stiff)
                    {
                        Jotunn.Logger.LogInfo("[Marks] a " + visual.root.name + " body falls stiff: its bones do not fit " + shape);
                    }
                    // Clear removes any parts a failed rig left half made, so Single starts from
                    // no parts and Finish weights only the box.
                    parts.Clear();
                    parts.Single(model.transform);
                }
                // Finish runs after every part exists because each part's mass is its weight over
                // the summed weights.
                parts.Finish();
                // The layer is only set once the template was read; while it stays -1 the copy
                // keeps its own layers.
                if (_layer >= 0)
                {
                    SetLayer(model.transform, _layer);
                }

                // The holder takes body's world position, rotation and scale so the parts sit
                // where they will fall before OutOfGround reads them.
                holder.transform.SetPositionAndRotation(body.position, body.rotation);
                holder.transform.localScale = body.lossyScale;
                try
                {
                    // Conform returns how many parts it moved; a thrown error is logged and the
                    // body falls as built.
                    int out_ = OutOfGround.Conform(parts.All);
                    if (out_ > 0)
                    {
                        Jotunn.Logger.LogDebug("[Marks] a " + visual.root.name + " body: " + out_ + " part(s) brought out of the ground");
                    }
                }
                catch (Exception err)
                {
                    Jotunn.Logger.LogWarning("[Marks] a " + visual.root.name + " body could not be brought out of the ground; it falls as it is: " + err.Message);
                }

                // Parented without keeping world pose; since the holder already matches body, the
                // model's world pose does not change.
                model.transform.SetParent(body, false);
            }
            finally
            {
                // The holder is destroyed even when rigging throws; the model has left it on
                // success, and on failure goes with it.
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// A body for a creature with no bones worth jointing: a low glowing mound, or with <paramref name="ooze"/>
        /// a flat puddle in the creature's own skin or blood colour.  It is one box collider, with smoke rising off
        /// a mound and bubbles off a puddle; Bonemass's puddle gets a pile of bones as well.
        /// </summary>
        internal static void BuildEcto(GameObject creature, Transform body, float scale, bool ooze = false, int oozeSeed = 0)
        {
            // Same template read as Build: done once, and retried later while no scene is loaded.
            ReadTemplate();
            var holder = new GameObject("vwc_limp_hold");
            holder.SetActive(false);
            try
            {
                var model = new GameObject("Visual");
                model.transform.SetParent(holder.transform, false);

                // Only an exact name match, ignoring case, counts as Bonemass here.
                bool bloom = creature != null && string.Equals(creature.name, "Bonemass", StringComparison.OrdinalIgnoreCase);
                // A puddle's colour comes from the Blob prefab for Bonemass where that prefab
                // exists, else from the creature itself; a mound uses the creature's ghostly tone.
                var tone = ooze ? OozeTone(bloom ? BlobPrefab() ?? creature : creature) : EctoTone(creature);
                // A mound's radius is 1.7 × the capsule radius × scale, clamped to 0.35–2.2 m: a
                // 0.5 m capsule at scale 1 gives 0.85.
                float radius = bloom ? BonemassRadius()
                    : ooze ? BlobPuddleRadius()
                    : Mathf.Clamp(EctoRadius(creature) * scale, 0.35f, 2.2f);
                // A puddle uses the caller's seed; otherwise the creature's name hash is XORed
                // with the body's instance id, so two mounds of one creature differ. The ternary
                // binds looser than ^, so the XOR only applies on the mound side.
                int breathSeed = (ooze ? oozeSeed : (creature != null ? creature.name.GetHashCode() : 0) ^ body.GetInstanceID());
                // Depth is 7.5% of the radius, 10% for Bonemass: a 1 m puddle is 0.075 m deep.
                float depth = radius * (bloom ? 0.1f : 0.075f);

                // A puddle is drawn 15% wider than its radius; a mound rises to 55% of its radius.
                var mesh = ooze ? JellyPuddle(radius * 1.15f, depth, breathSeed)
                                : EctoMound(radius, radius * 0.55f, breathSeed);
                var material = FxAssets.Mat("fx_glow", false, ooze ? 1.3f : 1.15f);
                var halo = FxAssets.Mat("fx_glow", true, ooze ? 0.2f : 0.55f);
                // Only a puddle gets a copy of the creature's skin material; a creature with no
                // usable skinned mesh gets the glow materials instead.
                var skinMat = ooze ? PuddleSkin(BodySkin(bloom ? BlobPrefab() : creature)) : null;
                if (skinMat != null)
                {
                    // White vertex colours leave the skin material's own colour unchanged.
                    var puddle = AddMound(model.transform, "ecto", mesh, skinMat, Color.white, Vector3.one);
                    puddle.receiveShadows = true;
                    // The animated surface is only added outside batch mode, where something
                    // renders.
                    if (!Application.isBatchMode)
                    {
                        puddle.gameObject.AddComponent<OozeSurface>().Setup(puddle, depth, breathSeed);
                    }
                }
                else
                {
                    // The glow look is two renderers of the same mesh: a near-opaque body and a
                    // halo shrunk to 0.7 × 0.8 × 0.7 of it.
                    AddMound(model.transform, "ecto", mesh, material, new Color(tone.r, tone.g, tone.b, ooze ? 0.92f : 0.85f), Vector3.one);
                    AddMound(model.transform, "ecto_glow", mesh, halo,
                        new Color(tone.r, tone.g, tone.b, ooze ? 0.35f : 0.6f), new Vector3(0.7f, 0.8f, 0.7f));
                }
                // Each renderer was given its own copy of the mesh in AddMound, so the source mesh
                // is no longer needed.
                UnityEngine.Object.Destroy(mesh);

                var parts = new Parts();
                // One part for the whole look; its box collider comes from the meshes just added,
                // so it must follow them.
                parts.Single(model.transform);
                parts.Finish();
                if (ooze)
                {
                    // Runs after Single and Finish because it reshapes the box collider and
                    // constrains the rigidbody they made.
                    LevelPool(model, bloom, depth);
                }
                if (bloom)
                {
                    // The bone pile is optional; where it cannot be made the puddle stands alone.
                    var pile = BonemassLook.BonePile(creature, radius, depth, breathSeed);
                    if (pile != null)
                    {
                        pile.transform.SetParent(model.transform, false);
                    }
                }
                if (_layer >= 0)
                {
                    SetLayer(model.transform, _layer);
                }

                // Only position and rotation are taken here, unlike Build, since the model is
                // unscaled.
                holder.transform.SetPositionAndRotation(body.position, body.rotation);
                model.transform.SetParent(body, false);
                if (ooze)
                {
                    // A puddle keeps only body's yaw so it lies flat however the body was tilted;
                    // LevelPool's frozen X and Z rotation keeps it flat afterwards.
                    model.transform.rotation = Quaternion.Euler(0f, model.transform.eulerAngles.y, 0f);
                    // Effects are added after reparenting so they start at the puddle's final
                    // world position.
                    OozeBubbles(model.transform, tone, radius, depth, breathSeed);
                }
                else
                {
                    EctoWisps(model.transform, tone, radius);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Adds one child renderer of a copy of mesh, with every vertex coloured colour, so the
        /// colour's alpha reaches the glow shader through vertex colours. Returns null, making
        /// nothing, when material is null.
        /// </summary>
        private static MeshRenderer AddMound(Transform model, string name, Mesh mesh, Material material, Color colour, Vector3 size)
        {
            if (material == null)
            {
                return null;
            }
            var sub = new GameObject(name);
            sub.transform.SetParent(model, false);
            sub.transform.localScale = size;

            // Each renderer gets its own copy because vertex colours differ per renderer and the
            // caller destroys the source mesh.
            var copy = UnityEngine.Object.Instantiate<Mesh>(mesh);
            copy.name = mesh.name;
            var colours = new Color[copy.vertexCount];
            for (int i = 0; i < colours.Length; i++)
            {
                colours[i] = colour;
            }
            copy.colors = colours;

            sub.AddComponent<MeshFilter>().sharedMesh = copy;
            sub.AddComponent<MeshGone>().Mesh = copy;
            var renderer = sub.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows are off both ways for the glow look; BuildEcto turns receiving back on for a
            // skin-coloured puddle.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// A domed disc of rings round a centre point, each spoke's reach and height varied at random by the seed,
        /// so that its outline is not a circle.
        /// </summary>
        private static Mesh EctoMound(float radius, float height, int seed)
        {
            var rng = new System.Random(seed);
            var growth = new float[EctoSegments];
            for (int s = 0; s < EctoSegments; s++)
            {
                // Each spoke's growth lies between 0.75 and 1.25.
                growth[s] = 0.75f + (float)rng.NextDouble() * 0.5f;
            }

            // Vertex 0 is the top centre; ring r, spoke s is at 1 + (r − 1) × segments + s, the
            // layout RingTriangles expects.
            int count = 1 + EctoRings * EctoSegments;
            var vertices = new Vector3[count];
            var uvs = new Vector2[count];
            vertices[0] = new Vector3(0f, height, 0f);
            uvs[0] = new Vector2(0.5f, 0.5f);
            for (int r = 1; r <= EctoRings; r++)
            {
                // t runs from 1/7 at the inner ring to 1 at the rim.
                float t = r / (float)EctoRings;
                for (int s = 0; s < EctoSegments; s++)
                {
                    float angle = s * Mathf.PI * 2f / EctoSegments;
                    // The reach blends from round to the spoke's growth as t goes outwards, so the
                    // centre stays round and only the rim is uneven: growth 1.2 at the rim gives
                    // 1.2 × radius.
                    float span = radius * t * Mathf.Lerp(1f, growth[s], t);
                    // The dome falls as (1 − t²)^0.6, reaching 0 at the rim; height is varied by
                    // the spoke seven along, so a bump in height does not line up with one in
                    // reach.
                    float rise = height * Mathf.Pow(Mathf.Max(0f, 1f - t * t), 0.6f) * Mathf.Lerp(growth[(s + 7) % EctoSegments], 1f, t);
                    int i = 1 + (r - 1) * EctoSegments + s;
                    // Every ring is raised 0.02 so the rim sits just above the ground rather than
                    // in it.
                    vertices[i] = new Vector3(Mathf.Cos(angle) * span, rise + 0.02f, Mathf.Sin(angle) * span);
                    // UVs map the disc onto the texture's inscribed circle, centre at (0.5, 0.5).
                    uvs[i] = new Vector2(0.5f + 0.5f * t * Mathf.Cos(angle), 0.5f + 0.5f * t * Mathf.Sin(angle));
                }
            }

            var mesh = new Mesh
            {
                name = "vwc_ecto",
                vertices = vertices,
                uv = uvs,
                triangles = RingTriangles(EctoRings, EctoSegments),
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flat puddle of rings, its top flat to near the edge and then falling off, its outline waved by three
        /// sines at phases drawn from the seed.
        /// </summary>
        private static Mesh JellyPuddle(float radius, float height, int seed)
        {
            var rng = new System.Random(seed);
            var phase = new float[3];
            for (int w = 0; w < phase.Length; w++)
            {
                // Three phases between 0 and 2π, one per wave of the outline.
                phase[w] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }

            int count = 1 + PuddleRings * PuddleSegments;
            var vertices = new Vector3[count];
            var uvs = new Vector2[count];
            // A small dome on the centre: 0.8% of the radius plus up to 0.0075 from the seed's low
            // four bits. A radius of 1 with seed & 15 = 10 gives 0.013.
            float crown = radius * 0.008f + (seed & 15) * 0.0005f;
            vertices[0] = new Vector3(0f, height + crown, 0f);
            uvs[0] = new Vector2(0.5f, 0.5f);
            for (int rR = 1; rR <= PuddleRings; rR++)
            {
                // A sine spacing puts rings closer together towards the rim, where the edge falls
                // off: ring 4 of 8 sits at t ≈ 0.707.
                float t = Mathf.Sin(rR / (float)PuddleRings * Mathf.PI * 0.5f);
                // The top keeps full height out to t = 0.55 and then eases down to zero at the
                // rim.
                float top = height * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, t)));
                for (int s = 0; s < PuddleSegments; s++)
                {
                    float angle = s * Mathf.PI * 2f / PuddleSegments;
                    // Waves of 2, 3 and 5 lobes with amplitudes 0.12, 0.08 and 0.04, so a spoke
                    // reaches between 0.76 and 1.24 of the radius.
                    float wobble = 1f + TreeStep * Mathf.Sin(2f * angle + phase[0]) + 0.08f * Mathf.Sin(3f * angle + phase[1]) + 0.04f * Mathf.Sin(5f * angle + phase[2]);
                    float span = radius * t * wobble;
                    int i = 1 + (rR - 1) * PuddleSegments + s;
                    vertices[i] = new Vector3(Mathf.Cos(angle) * span, top + crown, Mathf.Sin(angle) * span);
                    uvs[i] = new Vector2(0.5f + 0.5f * t * Mathf.Cos(angle), 0.5f + 0.5f * t * Mathf.Sin(angle));
                }
            }

            var mesh = new Mesh
            {
                name = "vwc_puddle",
                vertices = vertices,
                uv = uvs,
                triangles = RingTriangles(PuddleRings, PuddleSegments),
            };
            mesh.RecalculateNormals();
            // Tangents are computed because the puddle may be drawn with the creature's own skin
            // material, which can use its bump map.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The centre fan and each band between two rings, wound so it faces up.</summary>
        private static int[] RingTriangles(int rings, int segments)
        {
            // Room for the centre fan's three indices per spoke and six per spoke for each band
            // between rings.
            var triangles = new System.Collections.Generic.List<int>(segments * 3 + (rings - 1) * segments * 6);
            for (int s = 0; s < segments; s++)
            {
                triangles.Add(0);
                triangles.Add(1 + (s + 1) % segments);
                triangles.Add(1 + s);
            }
            for (int r = 1; r < rings; r++)
            {
                // Start indices of the two rings the band lies between, matching the vertex layout
                // of EctoMound and JellyPuddle.
                int inner = 1 + (r - 1) * segments;
                int outer = 1 + r * segments;
                for (int s = 0; s < segments; s++)
                {
                    // The last spoke joins back to the first.
                    int next = (s + 1) % segments;
                    triangles.Add(inner + s); triangles.Add(inner + next); triangles.Add(outer + s);
                    triangles.Add(inner + next); triangles.Add(outer + next); triangles.Add(outer + s);
                }
            }
            return triangles.ToArray();
        }

        /// <summary>Smoke in the mound's colour rising slowly off it.</summary>
        private static void EctoWisps(Transform model, Color tone, float radius)
        {
            // Without an effect root nothing is emitted.
            var layer = Fx.Fx.Root("ecto_wisps", model.position + Vector3.up * 0.1f, 0f, model, true);
            if (layer == null)
            {
                return;
            }
            // The rate grows with size, 3 per second per metre of radius, held to 2–6.
            Fx.Fx.Layer(layer, new FxSpec
            {
                Name = "wisps", Texture = "fx_smoke_sheet", Burst = 0, Rate = Mathf.Clamp(3f * radius, 2f, 6f),
                Duration = 1f, Loop = true,
                LifeMin = 1.6f, LifeMax = 2.6f, SpeedMin = 0.05f, SpeedMax = 0.15f,
                SizeMin = 0.18f * radius, SizeMax = 0.35f * radius,
                ColorA = new Color(tone.r, tone.g, tone.b, 0.35f), ColorB = new Color(tone.r, tone.g, tone.b, 0.15f),
                Linear = new Vector3(0f, 0.35f, 0f), Shape = FxShape.Sphere, ShapeRadius = radius * 0.6f,
                OverLife = Fx.Fx.FadeInOut(0.3f, 0.5f), Intensity = 0.8f,
            });
        }

        /// <summary>
        /// Flattens a pool's box collider to a thin pad on its floor, narrower for a wide pool, lets it collide
        /// only with the ground layers, and keeps its body from tipping over.
        /// </summary>
        private static void LevelPool(GameObject model, bool wide, float depth)
        {
            // The pad is the box collider Single added to the model.
            var pad = model.GetComponent<BoxCollider>();
            if (pad != null)
            {
                // A mask of 0, where none of the named layers exists, leaves collisions untouched.
                int ground = OozeGroundMask;
                if (ground != 0)
                {
                    // Excluding every layer outside the mask lets the pad touch only ground;
                    // priority 1 lets this override win over the other collider's layer settings.
                    pad.excludeLayers = ~ground;
                    pad.layerOverridePriority = 1;
                }
                float foot = wide ? PoolFoot : 1f;
                // The pad is held between 0.012 and 0.045 m thick: a depth of 0.1 gives 0.045.
                float height = Mathf.Clamp(depth, 0.012f, 0.045f);
                pad.size = new Vector3(pad.size.x * foot, height, pad.size.z * foot);
                // The centre is raised by half the thickness so the pad's underside lies at the
                // model's origin.
                pad.center = new Vector3(pad.center.x, height * 0.5f, pad.center.z);
            }
            var body = model.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Only yaw stays free, so a puddle can turn but never tip.
                body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            }
        }

        private static GameObject BlobPrefab()
        {
            // Null before a scene is loaded or where no Blob prefab is registered.
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Blob") : null;
        }

        /// <summary>How wide a slime's puddle is, off the Blob prefab's collider and scale.</summary>
        private static float BlobPuddleRadius()
        {
            var prefab = BlobPrefab();
            var look = prefab != null ? prefab.transform.Find("Visual") : null;
            // The Visual child's world scale is preferred, then the prefab's own scale, then 1.
            float scale = look != null ? look.lossyScale.x : (prefab != null ? prefab.transform.localScale.x : 1f);
            // Half a mound's radius for the same prefab: a 0.5 m capsule at scale 1 gives 0.85, so
            // 0.425. Without a prefab it is 0.7 × 1 halved, 0.35.
            return Mathf.Clamp(EctoRadius(prefab) * Mathf.Max(0.05f, scale), 0.35f, 2.2f) * 0.5f;
        }

        /// <summary>How wide Bonemass's pool is: twice a Blob's, between 1 and 3 metres.</summary>
        private static float BonemassRadius()
        {
            // A 0.5 m Blob capsule gives 1.7; without the prefab, 1.4.
            return Mathf.Clamp(EctoRadius(BlobPrefab()) * 2f, 1f, 3f);
        }

        /// <summary>
        /// The material of the skinned mesh with the most vertices under a creature's Visual, or null where it
        /// has none.
        /// </summary>
        private static Material BodySkin(GameObject creature)
        {
            var look = creature != null ? creature.transform.Find("Visual") : null;
            SkinnedMeshRenderer body = null;
            if (look != null)
            {
                // Inactive children count; skins missing a mesh or material are skipped, and on
                // equal vertex counts the first found is kept.
                foreach (var skin in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.sharedMesh == null || skin.sharedMaterial == null)
                    {
                        continue;
                    }
                    if (body == null || skin.sharedMesh.vertexCount > body.sharedMesh.vertexCount)
                    {
                        body = skin;
                    }
                }
            }
            return body != null ? body.sharedMaterial : null;
        }

        /// <summary>
        /// A glossier copy of a creature's material for its puddle: its bumps softened, its emission halved and
        /// its alpha at least 0.8.  Made once per material and kept.
        /// </summary>
        private static Material PuddleSkin(Material skin)
        {
            if (skin == null)
            {
                return null;
            }
            Material made;
            // A copy that has since been destroyed is made again.
            if (PuddleSkins.TryGetValue(skin, out made) && made != null)
            {
                return made;
            }
            made = new Material(skin) { name = skin.name + " (vwc puddle)" };
            // Each property is set only where the copy's shader has it, since creature shaders
            // differ in their names for smoothness.
            if (made.HasProperty("_Glossiness"))
            {
                made.SetFloat("_Glossiness", 0.92f);
            }
            if (made.HasProperty("_Smoothness"))
            {
                made.SetFloat("_Smoothness", 0.92f);
            }
            if (made.HasProperty("_GlossMapScale"))
            {
                made.SetFloat("_GlossMapScale", 0.92f);
            }
            if (made.HasProperty("_BumpScale"))
            {
                // Bumps are cut to 35% of the source's.
                made.SetFloat("_BumpScale", skin.GetFloat("_BumpScale") * 0.35f);
            }
            foreach (var property in GlowColours)
            {
                if (!skin.HasProperty(property))
                {
                    continue;
                }
                var lit = skin.GetColor(property);
                // Emission that is near black is left alone; others keep their alpha and halve
                // their colour.
                if (lit.maxColorComponent <= 0.01f)
                {
                    continue;
                }
                made.SetColor(property, new Color(lit.r * 0.5f, lit.g * 0.5f, lit.b * 0.5f, lit.a));
            }
            // Pigment alpha is raised to 0.8 only where it was lower; colour is kept.
            if (skin.HasProperty("_Color") && skin.GetColor("_Color").a < 0.8f)
            {
                var pigment = skin.GetColor("_Color");
                made.SetColor("_Color", new Color(pigment.r, pigment.g, pigment.b, 0.8f));
            }
            PuddleSkins[skin] = made;
            return made;
        }

        /// <summary>Whether a part and every parent of it up to <paramref name="root"/> are active.</summary>
        internal static bool ActiveInPrefab(Transform part, Transform root)
        {
            // The root's own active flag is checked too before stopping; a root that is not an
            // ancestor lets the walk run to the top of the hierarchy.
            for (var step = part; step != null; step = step.parent)
            {
                if (!step.gameObject.activeSelf)
                {
                    return false;
                }
                if (step == root)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Bubbles rising from a ring on a puddle's surface, and a slow ripple spreading across it whose period
        /// is varied by the seed.
        /// </summary>
        private static void OozeBubbles(Transform model, Color tone, float radius, float depth, int seed)
        {
            // The ripple's period runs from 3 s to 4.86 s by the seed's low five bits: seed & 31 =
            // 10 gives 3.6 s.
            float period = 3f + (seed & 31) * 0.06f;
            // The root sits just above the surface: depth plus 2.5% of the radius.
            var layer = Fx.Fx.Root("ooze_bubbles", model.position + Vector3.up * (depth + radius * 0.025f), 0f, model, true);
            if (layer == null)
            {
                return;
            }
            // Bubble rate and sizes follow the radius within clamps: a 1 m puddle emits 1.5 per
            // second, sized 0.05–0.12 m.
            Fx.Fx.Layer(layer, new FxSpec
            {
                Name = "bubbles", Texture = "fx_bubble", Burst = 0, Rate = Mathf.Clamp(1.5f * radius, 0.4f, 3f),
                Duration = 1f, Loop = true,
                LifeMin = 0.6f, LifeMax = 1.2f, SpeedMin = 0.02f, SpeedMax = 0.06f,
                SizeMin = Mathf.Clamp(0.05f * radius, 0.014f, 0.08f), SizeMax = Mathf.Clamp(0.12f * radius, 0.032f, 0.17f),
                ColorA = new Color(Mathf.Lerp(tone.r, 1f, 0.3f), Mathf.Lerp(tone.g, 1f, 0.3f), Mathf.Lerp(tone.b, 1f, 0.3f), 0.8f),
                ColorB = new Color(tone.r, tone.g, tone.b, 0.6f),
                Linear = new Vector3(0f, 0.08f, 0f), Shape = FxShape.Ring, ShapeRadius = radius * 0.35f,
                OverLife = Fx.Fx.FadeInOut(0.2f, 0.3f), Intensity = 1f,
            });

            // The ripple is the tone 55% of the way to white, faint at alpha 0.19.
            var ripple = Color.Lerp(tone, Color.white, 0.55f);
            ripple.a = 0.19f;
            // One flat ring per period, lying on the surface and growing from 12% to full size
            // over 74% of the period, so a gap follows each ripple.
            Fx.Fx.Layer(layer, new FxSpec
            {
                Name = "surface_ripple", Texture = "fx_ring", Additive = false, Intensity = 0.8f,
                Burst = 1, Loop = true, Duration = period, Delay = period * 0.4f,
                LifeMin = period * 0.74f, LifeMax = period * 0.74f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = radius * 1.35f, SizeMax = radius * 1.35f,
                ColorA = ripple, ColorB = ripple, Shape = FxShape.Point,
                Render = ParticleSystemRenderMode.HorizontalBillboard, World = false,
                OverLife = Fx.Fx.FadeInOut(0.2f, 0.5f), SizeOverLife = Fx.Fx.Grow(0.12f, 1f),
            });
        }

        /// <summary>A puddle's colour: the creature's blood where it bleeds, else its ghostly tone.</summary>
        private static Color OozeTone(GameObject creature)
        {
            // A creature without a Character gets whatever Blood.Of returns for null.
            var blood = Blood.Of(creature != null ? creature.GetComponent<Character>() : null);
            if (blood.Bleeds)
            {
                // A ground colour is preferred where the blood has one.
                return blood.HasGround ? blood.Ground : blood.Bright;
            }
            return EctoTone(creature);
        }

        /// <summary>
        /// Prefixes tried in order on the creature's name; the first match wins, ignoring case.
        /// </summary>
        private static readonly KeyValuePair<string, Color>[] EctoTones = new[]
        {
            new KeyValuePair<string, Color>("Ghost", new Color(0.72f, 0.86f, 1f)),
            new KeyValuePair<string, Color>("Wraith", new Color(0.55f, 1f, 0.6f)),
            new KeyValuePair<string, Color>("FrostWisp", new Color(0.6f, 0.9f, 1f)),
            new KeyValuePair<string, Color>("ShadowPerson", new Color(0.5f, 0.42f, 0.65f)),
        };

        /// <summary>
        /// Same pale blue as the Ghost entry.
        /// </summary>
        private static readonly Color EctoDefault = new Color(0.72f, 0.86f, 1f);

        /// <summary>The layers a pool's pad still collides with.</summary>
        internal static readonly int OozeGroundMask = LayerMask.GetMask("static_solid", "piece", "terrain", "vehicle");

        /// <summary>Puddle materials made so far, by the material each copies.</summary>
        private static readonly Dictionary<Material, Material> PuddleSkins = new Dictionary<Material, Material>();
        /// <summary>
        /// Both emission property names are tried on the source material, since shaders name
        /// emission differently.
        /// </summary>
        private static readonly string[] GlowColours = { "_EmissionColor", "_EmissiveColor" };

        /// <summary>
        /// A creature's ghostly colour: a known one by its name, else the first bright emission among its
        /// materials, else their pigment, else a pale blue.
        /// </summary>
        private static Color EctoTone(GameObject creature)
        {
            // A null creature gets the pale blue default.
            if (creature == null)
            {
                return EctoDefault;
            }
            foreach (var known in EctoTones)
            {
                if (creature.name.StartsWith(known.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return known.Value;
                }
            }

            Color pigment = Color.clear;
            // Inactive renderers count; particle renderers are skipped since their materials are
            // not the creature's body.
            foreach (var renderer in creature.GetComponentsInChildren<Renderer>(true))
            {
                var material = renderer is ParticleSystemRenderer ? null : renderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }
                // The first material whose emission tops 0.15 decides at once, whatever came
                // before.
                if (material.HasProperty("_EmissionColor") && material.GetColor("_EmissionColor").maxColorComponent > 0.15f)
                {
                    return Bright(material.GetColor("_EmissionColor"));
                }
                // The pigment is replaced only while it is still dim, so the first bright pigment
                // stays.
                if (pigment.maxColorComponent <= 0.15f && material.HasProperty("_Color"))
                {
                    pigment = material.GetColor("_Color");
                }
            }
            // A dim pigment gives the default: (0.4, 0.2, 0.1) becomes (1, 0.5, 0.25), while (0.1,
            // 0.1, 0.1) gives pale blue.
            return pigment.maxColorComponent > 0.15f ? Bright(pigment) : EctoDefault;
        }

        /// <summary>The hue at full brightness.</summary>
        private static Color Bright(Color colour)
        {
            // The 0.001 floor keeps black from dividing by zero.
            float top = Mathf.Max(0.001f, colour.maxColorComponent);
            return new Color(colour.r / top, colour.g / top, colour.b / top, 1f);
        }

        /// <summary>How wide a creature lies, off its capsule collider, or 0.7 without one.</summary>
        private static float EctoRadius(GameObject creature)
        {
            var capsule = creature != null ? creature.GetComponent<CapsuleCollider>() : null;
            // 1.7 × the capsule's radius, as stored, without the object's scale: a 0.5 m capsule
            // gives 0.85.
            return capsule != null ? capsule.radius * 1.7f : 0.7f;
        }

        private static void ReadTemplate()
        {
            // Read once: after a successful read the layer is set. With no scene loaded the layer
            // stays -1 and the next call tries again.
            if (_layer >= 0 || ZNetScene.instance == null)
            {
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(TemplateName);
            var bodies = prefab != null ? prefab.GetComponentsInChildren<Rigidbody>(true) : new Rigidbody[0];
            // No rigidbodies, or no prefab: the parts go on the effect layer and keep DefaultMass,
            // with no template body, collider or projection.
            if (bodies.Length == 0)
            {
                _layer = LayerMask.NameToLayer("effect");
                return;
            }
            _templateBody = bodies[0];
            // The first rigidbody's layer is taken for every part.
            _layer = bodies[0].gameObject.layer;
            _mass = 0f;
            foreach (var body in bodies)
            {
                _mass += body.mass;
            }
            if (_mass <= 0f)
            {
                _mass = DefaultMass;
            }
            // The first collider and first character joint found, inactive ones included, supply
            // every part's physics material and projection.
            _templateCollider = prefab.GetComponentInChildren<Collider>(true);
            var joint = prefab.GetComponentInChildren<CharacterJoint>(true);
            _projection = joint != null && joint.enableProjection;
        }

        /// <summary>Whether a corpse's bones are humanoid ones and so get the five-part ragdoll.</summary>
        internal static bool IsHumanoid(Transform visual)
        {
            return visual != null && HumanMap(visual) != null;
        }

        /// <summary>
        /// Humanoid bone names to the model's own bone names, off its animator's avatar, or null where it has no
        /// humanoid avatar.
        /// </summary>
        private static Dictionary<string, string> HumanMap(Transform visual)
        {
            // Inactive animators are found too; a non-human avatar gives null.
            var animator = visual.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman)
            {
                return null;
            }
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bone in animator.avatar.humanDescription.human)
            {
                if (!string.IsNullOrEmpty(bone.humanName) && !string.IsNullOrEmpty(bone.boneName))
                {
                    // Spaces are removed so a human name such as "Left Upper Leg" matches the
                    // lookups for "LeftUpperLeg"; the map also ignores case.
                    map[bone.humanName.Replace(" ", "")] = bone.boneName;
                }
            }
            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// Removes everything from a copied visual but its transforms, meshes, LOD groups and particle systems.
        /// Particle systems that are leaves and not bones are removed; the rest are stopped and hidden.  Skinned
        /// meshes are set to update off-screen.
        /// </summary>
        private static void Strip(GameObject model)
        {
            // Bones are gathered first so a particle system sitting on a bone is kept; destroying
            // its object would take the bone away.
            var bones = new HashSet<Transform>();
            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (var bone in skin.bones)
                {
                    if (bone != null)
                    {
                        bones.Add(bone);
                    }
                }
            }
            foreach (var particle in model.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle == null)
                {
                    continue;
                }
                // Leaf particle objects that are not bones are removed whole, but never the model
                // itself.
                if (particle.gameObject != model && particle.transform.childCount == 0 && !bones.Contains(particle.transform))
                {
                    UnityEngine.Object.DestroyImmediate(particle.gameObject);
                    continue;
                }
                var main = particle.main;
                // The kept ones are stopped and cleared, cannot start on activation and are
                // hidden.
                main.playOnAwake = false;
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var shown = particle.GetComponent<Renderer>();
                if (shown != null)
                {
                    shown.enabled = false;
                }
            }
            // Up to three passes, because a component another one requires is not destroyed while
            // that one remains; each pass clears a layer of dependants.
            for (int pass = 0; pass < 3; pass++)
            {
                var scripts = model.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0)
                {
                    break;
                }
                foreach (var script in scripts)
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }
            // Joints go before rigidbodies, since a joint requires a rigidbody and would keep it
            // from being destroyed.
            DestroyAll<Joint>(model);
            DestroyAll<Rigidbody>(model);
            DestroyAll<Collider>(model);
            DestroyAll<Animator>(model);

            // Whatever is left that isn't geometry or particles.
            for (int pass = 0; pass < 3; pass++)
            {
                bool stripped = false;
                foreach (var component in model.GetComponentsInChildren<Component>(true))
                {
                    // Transforms, meshes, renderers, LOD groups and particles are kept; Unity
                    // reports a missing script as a null component, which is skipped.
                    if (component == null || component is Transform || component is SkinnedMeshRenderer
                        || component is MeshRenderer || component is MeshFilter || component is LODGroup
                        || component is ParticleSystem || component is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    stripped = true;
                    UnityEngine.Object.DestroyImmediate(component);
                }
                if (!stripped)
                {
                    break;
                }
            }

            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The skins must follow their bones off-screen, or a body thrown out of view keeps
                // stale bounds and is culled wrongly.
                skin.updateWhenOffscreen = true;
            }
        }

        private static void DestroyAll<T>(GameObject model) where T : Component
        {
            // Inactive children are included.
            foreach (var component in model.GetComponentsInChildren<T>(true))
            {
                if (component != null)
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            // Sets the layer on the object and, recursively, on every child below it.
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayer(t.GetChild(i), layer);
            }
        }

        /// <summary>
        /// Stops the skinned meshes of a resting body being updated off-screen, holding their bounds where they
        /// are.  A mesh one of the body's LOD groups holds is left alone while it isn't visible.
        /// </summary>
        internal static void SleepSkins(Transform body)
        {
            // A body already asleep is left as it is; a call for it again does nothing until
            // WakeSkins.
            if (body == null || AsleepBodies.ContainsKey(body.GetInstanceID()))
            {
                return;
            }
            var own = new HashSet<Renderer>();
            // Renderers any LOD level holds are collected, so a hidden LOD mesh is not frozen.
            foreach (var lod in body.GetComponentsInChildren<LODGroup>(true))
            {
                foreach (var level in lod.GetLODs())
                {
                    if (level.renderers == null)
                    {
                        continue;
                    }
                    foreach (var renderer in level.renderers)
                    {
                        if (renderer != null)
                        {
                            own.Add(renderer);
                        }
                    }
                }
            }
            var sleeping = new List<Asleep>();
            // The list is registered before the loop, so a body with no skin frozen is still
            // marked asleep and skipped by later calls.
            AsleepBodies[body.GetInstanceID()] = sleeping;
            // Only active skins are visited; each must be enabled, updating off-screen and have a
            // mesh.
            foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (skin == null || !skin.enabled || !skin.updateWhenOffscreen || skin.sharedMesh == null)
                {
                    continue;
                }
                if (own.Contains(skin) && !skin.isVisible)
                {
                    continue;
                }
                Asleep asleep;
                try
                {
                    // Sleep has already restored the skin when it throws; here the error is logged
                    // and the next skin tried.
                    asleep = Sleep(skin, body.GetInstanceID());
                }
                catch (Exception err)
                {
                    Jotunn.Logger.LogWarning("[Marks] a resting body's skin could not stop being skinned off-screen: " + err.Message);
                    continue;
                }
                if (asleep != null)
                {
                    AsleepSkins[asleep.Id] = asleep;
                    sleeping.Add(asleep);
                }
            }
        }

        /// <summary>
        /// One frozen skin: Id is the renderer's instance id, Body the body's, Seen the world
        /// bounds when frozen and Local the local bounds to restore.
        /// </summary>
        private sealed class Asleep
        {
            public SkinnedMeshRenderer Skin;
            public int Id;
            public int Body;
            public Bounds Seen;
            public Bounds Local;
        }

        /// <summary>A renderer's bounds, or for a sleeping skin the bounds it had when it was put to sleep.</summary>
        internal static Bounds SeenBounds(Renderer renderer)
        {
            // The count check skips the lookup while nothing is asleep.
            if (AsleepSkins.Count > 0 && renderer is SkinnedMeshRenderer)
            {
                Asleep asleep;
                if (AsleepSkins.TryGetValue(renderer.GetInstanceID(), out asleep))
                {
                    return asleep.Seen;
                }
            }
            return renderer.bounds;
        }

        /// <summary>
        /// Undoes SleepSkins for one body: each frozen skin, copies from SleepLike included, gets
        /// its old local bounds back and updates off-screen again. Skins destroyed meanwhile are
        /// just dropped from the maps.
        /// </summary>
        internal static void WakeSkins(Transform body)
        {
            if (body == null)
            {
                return;
            }
            List<Asleep> sleeping;
            if (!AsleepBodies.TryGetValue(body.GetInstanceID(), out sleeping))
            {
                return;
            }
            AsleepBodies.Remove(body.GetInstanceID());
            foreach (var asleep in sleeping)
            {
                AsleepSkins.Remove(asleep.Id);
                if (asleep.Skin != null)
                {
                    asleep.Skin.localBounds = asleep.Local;
                    asleep.Skin.updateWhenOffscreen = true;
                }
            }
        }

        /// <summary>
        /// Frozen skins by renderer instance id; the same entries are listed by body id in
        /// AsleepBodies.
        /// </summary>
        private static readonly Dictionary<int, Asleep> AsleepSkins = new Dictionary<int, Asleep>();
        private static readonly Dictionary<int, List<Asleep>> AsleepBodies = new Dictionary<int, List<Asleep>>();

        /// <summary>
        /// Marks a copy of a sleeping skin as asleep too, with the source's bounds, under the same body, so that
        /// it is woken with it.
        /// </summary>
        internal static void SleepLike(SkinnedMeshRenderer copy, SkinnedMeshRenderer source)
        {
            Asleep asleep;
            List<Asleep> sleeping;
            // Only a copy of a skin that is frozen, under a body still registered, is marked.
            if (copy == null || source == null || AsleepSkins.Count == 0 || !AsleepSkins.TryGetValue(source.GetInstanceID(), out asleep) || !AsleepBodies.TryGetValue(asleep.Body, out sleeping))
            {
                return;
            }
            var mirrored = new Asleep
            {
                Skin = copy,
                Id = copy.GetInstanceID(),
                Body = asleep.Body,
                Seen = asleep.Seen,
                Local = asleep.Local,
            };
            // The copy shares the source's bounds, so SeenBounds gives both the same box.
            AsleepSkins[mirrored.Id] = mirrored;
            sleeping.Add(mirrored);
        }

        /// <summary>
        /// Holds one skin's bounds as a box round what it covers now, set in its root bone's space, and stops it
        /// updating off-screen.  Null, and the skin left as it was, where its root lies outside what it covers or
        /// the held box doesn't cover it.
        /// </summary>
        private static Asleep Sleep(SkinnedMeshRenderer skin, int body)
        {
            // Live world bounds, and the local bounds to restore on failure or on waking.
            var bounds = skin.bounds;
            var local = skin.localBounds;
            var pelvis = skin.rootBone != null ? skin.rootBone : skin.transform;
            var padded = bounds;
            // Bounds.Expand grows each dimension by 0.2, so the root bone may lie up to 0.1
            // outside the box.
            padded.Expand(0.2f);
            if (bounds.size.sqrMagnitude < 1e-6f || !padded.Contains(pelvis.position))
            {
                return null;
            }
            // Off-screen updating is turned off first, so the local bounds set next are the ones
            // the renderer keeps.
            skin.updateWhenOffscreen = false;
            try
            {
                skin.localBounds = Around(bounds, pelvis);
            }
            catch (Exception)
            {
                skin.localBounds = local;
                skin.updateWhenOffscreen = true;
                // The skin is restored before the error passes to SleepSkins, which logs it.
                throw;
            }
            skin.localBounds = Around(bounds, pelvis);

            // World bounds recomputed from the held local box; where they match the live ones
            // exactly or do not cover them, the skin is restored and left awake.
            var held = skin.bounds;
            if (held.Equals(bounds) || !Holds(held, bounds))
            {
                skin.localBounds = local;
                skin.updateWhenOffscreen = true;
                return null;
            }
            return new Asleep { Skin = skin, Id = skin.GetInstanceID(), Body = body, Seen = bounds, Local = local };
        }

        /// <summary>A box in a transform's space round a world box, padded a little.</summary>
        private static Bounds Around(Bounds world, Transform space)
        {
            var min = world.min;
            var max = world.max;
            // Starts from the min corner and takes in the other seven, so a rotated space still
            // gets a box round the whole world box.
            var held = new Bounds(space.InverseTransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                held.Encapsulate(space.InverseTransformPoint(corner));
            }
            var size = held.size;
            // Expand grows each side of the box by 2% of its largest dimension: 2 m wide grows by
            // 0.08, 0.04 at each face.
            held.Expand(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.02f * 2f);
            return held;
        }

        private static bool Holds(Bounds outer, Bounds inner)
        {
            var lo = outer.min;
            var hi = outer.max;
            var bottom = inner.min;
            var top = inner.max;
            // Inclusive containment on all three axes.
            return lo.x <= bottom.x && lo.y <= bottom.y && lo.z <= bottom.z
                && hi.x >= top.x && hi.y >= top.y && hi.z >= top.z;
        }

        /// <summary>The rigidbodies, colliders and joints a model is made limp with.</summary>
        private sealed class Parts
        {
            /// <summary>
            /// Each part in the order made; _weights holds its weight at the same index.
            /// </summary>
            private readonly List<Rigidbody> _bodies = new List<Rigidbody>();

            /// <summary>The model's skin as world points.</summary>
            private List<Vector3> _skin = new List<Vector3>();
            /// <summary>Kept beside <see cref="_skin"/>, at the same index: the bone each point leans on most.</summary>
            private readonly List<Transform> _skinOwners = new List<Transform>();

            /// <summary>Each part's share of the body's mass, in the order the parts were made.</summary>
            private readonly List<float> _weights = new List<float>();

            /// <summary>Every part made.</summary>
            public IList<Rigidbody> All { get { return _bodies; } }

            public bool Humanoid(Transform model, Dictionary<string, string> human)
            {
                HashSet<Transform> bones;
                RootBone(model, out bones);
                // Skin is read once per rig, before any part is fitted.
                _skin = SkinPoints(model, bones, _skinOwners);

                var hips = Bone(model, human, "Hips");
                var leftThigh = Bone(model, human, "LeftUpperLeg");
                var leftShin = Bone(model, human, "LeftLowerLeg");
                var rightThigh = Bone(model, human, "RightUpperLeg");
                var rightShin = Bone(model, human, "RightLowerLeg");
                var leftArm = Bone(model, human, "LeftUpperArm");
                var leftForearm = Bone(model, human, "LeftLowerArm");
                var rightArm = Bone(model, human, "RightUpperArm");
                var rightForearm = Bone(model, human, "RightLowerArm");
                var head = Bone(model, human, "Head");
                // The torso bone is the chest, or failing that the spine, or failing that the
                // upper chest.
                var torso = Bone(model, human, "Chest") ?? Bone(model, human, "Spine") ?? Bone(model, human, "UpperChest");
                // The hips, the head, the torso and all eight limb bones must resolve; feet and
                // hands may be missing and are then guessed by Beyond.
                if (hips == null || leftThigh == null || leftShin == null || rightThigh == null || rightShin == null
                    || leftArm == null || leftForearm == null || rightArm == null || rightForearm == null || head == null || torso == null)
                {
                    return false;
                }
                var leftFoot = Bone(model, human, "LeftFoot");
                var rightFoot = Bone(model, human, "RightFoot");
                var leftHand = Bone(model, human, "LeftHand");
                var rightHand = Bone(model, human, "RightHand");

                // Twist and swing axes are given as world directions in the model's pose; Joint
                // turns each into the nearest signed bone-local axis.
                var across = Vector3.right;
                var side = Vector3.up;
                var forward = Vector3.forward;
                // Hip and shoulder widths size the boxes and the head.
                float stance = Vector3.Distance(leftThigh.position, rightThigh.position);
                float arms = Vector3.Distance(leftArm.position, rightArm.position);

                // Weights are pelvis 3, chest 2.5, head 1, thigh 1.5, shin 1, upper arm 0.75 and
                // forearm 0.5, 14 in all, so with 20 kg the pelvis gets about 4.3 kg.
                var pelvis = Body(hips, 3f);
                // The pelvis box covers both hips and the torso bone and is at least 80% of hip
                // width on each side: 0.3 m apart gives 0.24 m.
                Box(hips, new[] { leftThigh.position, rightThigh.position, torso.position }, stance * 0.8f);
                var chest = Body(torso, 2.5f);
                // The chest box covers both shoulders and a point 80% of the way to the head, and
                // is at least 35% of shoulder width on each side.
                Box(torso, new[] { leftArm.position, rightArm.position, Vector3.Lerp(torso.position, head.position, 0.8f) }, arms * 0.35f);
                Joint(torso, pelvis, across, forward, -20f, 20f, 10f, 0f);

                Body(head, 1f);
                // The head ball's radius is a quarter of shoulder width.
                Ball(head, arms * 0.25f, hips.position);
                Joint(head, chest, across, forward, -40f, 25f, 25f, 0f);

                Leg(leftThigh, leftShin, leftFoot, pelvis, across, forward);
                Leg(rightThigh, rightShin, rightFoot, pelvis, across, forward);
                Arm(leftArm, leftForearm, leftHand, chest, side, forward);
                Arm(rightArm, rightForearm, rightHand, chest, side, forward);
                return true;
            }

            private void Leg(Transform thigh, Transform shin, Transform foot, Rigidbody pelvis, Vector3 right, Vector3 forward)
            {
                var higher = Body(thigh, 1.5f);
                // The thigh capsule runs to the shin; without skin to fit, its radius is 0.3 of
                // its length.
                Fit(thigh, shin.position, FitReachLeast, shin);
                Joint(thigh, pelvis, right, forward, -20f, 70f, 30f, 0f);

                Body(shin, 1f);
                // The shin runs to the foot, or past the shin where there is none.
                Fit(shin, foot != null ? foot.position : Beyond(thigh, shin), 0.25f, foot);
                // Twist from −80° to 0° with no swing lets the knee bend one way only.
                Joint(shin, higher, right, forward, -80f, 0f, 0f, 0f);
            }

            private void Arm(Transform arm, Transform fore, Transform hand, Rigidbody chest, Vector3 up, Vector3 forward)
            {
                var higher = Body(arm, FitMostOfLength);
                Fit(arm, fore.position, 0.25f, fore);
                Joint(arm, chest, up, forward, -70f, MostSpin, 85f, 0f);

                Body(fore, 0.5f);
                Fit(fore, hand != null ? hand.position : Beyond(arm, fore), 0.2f, hand);
                // The elbow twists about the forward direction with no swing, from −90° to 0°.
                Joint(fore, higher, forward, up, -90f, 0f, 0f, 0f);
            }

            /// <summary>
            /// Parts along the longest line of bones from the root, each jointed to the one before, and then parts
            /// along the longer limbs coming off that line, up to <see cref="MostSideParts"/> of them.
            /// </summary>
            /// <returns>
            /// Whether it worked: false where the line has fewer than four bones or fewer than three parts come of it.
            /// </returns>
            public bool Chain(Transform model)
            {
                HashSet<Transform> bones;
                Transform root = RootBone(model, out bones);
                var line = root != null ? Longest(root, bones) : null;
                // Fewer than four bones in the longest line gives no chain.
                if (line == null || line.Count < 4)
                {
                    return false;
                }
                // One part per bone step, at most 16: ten bones give nine parts, thirty give
                // sixteen.
                int wanted = Mathf.Min(ChainParts, line.Count - 1);
                float legs = Thickness(model);
                _skin = SkinPoints(model, bones, _skinOwners);
                Rigidbody previous = null;
                for (int i = 0; i < wanted; i++)
                {
                    // Parts span the line evenly: with 30 bones and 16 parts, part 0 runs from
                    // bone 0 to bone round(29/16) = 2.
                    var from = line[Mathf.RoundToInt(i * (line.Count - 1f) / wanted)];
                    var toward = line[Mathf.RoundToInt((i + 1) * (line.Count - 1f) / wanted)];
                    var far = toward.position;
                    float reach = Vector3.Distance(from.position, far);
                    // Coincident bones make no part; the next part then joins the last one made.
                    if (reach < 0.001f)
                    {
                        continue;
                    }
                    var part = Body(from, 1f);
                    // Without skin the radius is the model's thickness over the part's length, at
                    // most 0.6 of that length.
                    Fit(from, far, Mathf.Min(0.6f, legs / reach), toward);
                    if (previous != null)
                    {
                        var along = (far - from.position).normalized;
                        // The first part has nothing to join; each later one twists about its own
                        // line, ±40°, with 100° of swing.
                        Joint(from, previous, along, Across(along), -40f, 40f, 100f, 100f);
                    }
                    previous = part;
                }
                float length = LineLength(line);
                int sides = 0;
                foreach (var bone in line)
                {
                    // Side limbs are taken in line order until six parts are used.
                    for (int i = 0; i < bone.childCount && sides < MostSideParts; i++)
                    {
                        var side = bone.GetChild(i);
                        if (!bones.Contains(side) || line.Contains(side))
                        {
                            continue;
                        }
                        var limb = new List<Transform> { bone };
                        limb.AddRange(Longest(side, bones));
                        // A limb needs at least two bones beyond the chain bone and a tenth of the
                        // chain's length: a 2 m chain rejects limbs under 0.2 m.
                        if (limb.Count < 3 || LineLength(limb) < length * 0.1f)
                        {
                            continue;
                        }
                        // Only parts actually made count against the limit.
                        sides += SideLine(limb, legs, MostSideParts - sides);
                    }
                }
                // At least three parts, side parts included, or the caller falls back to one box.
                return _bodies.Count >= 3;
            }

            /// <summary>
            /// Parts along one limb off the chain, the first jointed to the part the limb comes off and each after
            /// to the one before, up to <paramref name="room"/> of them.
            /// </summary>
            private int SideLine(List<Transform> side, float thick, int room)
            {
                // The limb's first entry is the chain bone; its part is found upwards, as chain
                // parts sit only on sampled bones.
                var to = PartOf(side[0]);
                int parted = 0;
                // Parts run from the limb's second bone to its last but one, since each needs a
                // next bone as its end.
                for (int i = 1; i < side.Count - 1 && parted < room; i++)
                {
                    var from = side[i];
                    var toward = side[i + 1];
                    var far = toward.position;
                    float reach = Vector3.Distance(from.position, far);
                    if (reach < 0.001f)
                    {
                        continue;
                    }
                    var part = Body(from, 1f);
                    // Only the limb's last part, taking skin from the whole tail of the limb, has
                    // no end bone.
                    Fit(from, far, Mathf.Min(0.6f, thick / reach), i + 2 < side.Count ? toward : null);
                    if (to != null)
                    {
                        var along = (far - from.position).normalized;
                        Joint(from, to, along, Across(along), -40f, 40f, 100f, 100f);
                    }
                    to = part;
                    parted++;
                }
                // Parts made, which the caller takes off the room left.
                return parted;
            }

            /// <summary>The part on a bone, or on the nearest parent that has one.</summary>
            private Rigidbody PartOf(Transform bone)
            {
                // Only rigidbodies this Parts made count, not any left on the model.
                for (var step = bone; step != null; step = step.parent)
                {
                    var part = step.GetComponent<Rigidbody>();
                    if (part != null && _bodies.Contains(part))
                    {
                        return part;
                    }
                }
                return null;
            }

            /// <summary>Length along a line of bones.</summary>
            private static float LineLength(List<Transform> line)
            {
                float length = 0f;
                for (int i = 1; i < line.Count; i++)
                {
                    // Summed straight distances between neighbouring bones.
                    length += Vector3.Distance(line[i - 1].position, line[i].position);
                }
                return length;
            }

            /// <summary>
            /// The creature as a tree of parts: a box at the root bone round its child bones, then a part wherever a
            /// bone branches or lies far enough from the part above it, jointed to that part, up to
            /// <see cref="MostTreeParts"/>.
            /// </summary>
            /// <returns>
            /// Whether it worked: false where the model has no bones or fewer than three parts come of it.
            /// </returns>
            public bool Hub(Transform model)
            {
                HashSet<Transform> bones;
                Transform root = RootBone(model, out bones);
                if (root == null)
                {
                    return false;
                }
                _skin = SkinPoints(model, bones, _skinOwners);
                // Parts are spaced at least 12% of the model's size, and at least 0.05 m: a 2 m
                // model gives 0.24 m.
                float step = Mathf.Max(MinPart * 5f, Size(model) * TreeStep);
                var taken = new HashSet<Transform>();
                // Only the root's direct child bones shape the root box; they do not become parts
                // here.
                for (int i = 0; i < root.childCount; i++)
                {
                    if (bones.Contains(root.GetChild(i)))
                    {
                        taken.Add(root.GetChild(i));
                    }
                }
                var reached = new List<Vector3> { root.position };
                foreach (var bone in taken)
                {
                    reached.Add(bone.position);
                }
                var pelvis = Body(root, 4f);
                // The root box covers the root and its child bones, at least a step or the model's
                // thickness thick.
                Box(root, reached.ToArray(), Mathf.Max(step, Thickness(model)));

                // Breadth-first: each queued bone carries the part it would join.
                var open = new Queue<KeyValuePair<Transform, Rigidbody>>();
                var placed = new Dictionary<Rigidbody, Vector3> { { pelvis, root.position } };
                Enqueue(open, root, pelvis, bones);
                while (open.Count > 0)
                {
                    var entry = open.Dequeue();
                    var bone = entry.Key;
                    var part = entry.Value;
                    var ahead = Ahead(bone, bones);
                    // A bone whose parent has two or more child bones starts a new part, as does
                    // one a step or more from its part's placement.
                    bool branched = bone.parent != null && BoneChildren(bone.parent, bones) > 1;
                    bool reaching = Vector3.Distance(bone.position, placed[part]) >= step;
                    var passed = part;
                    // A part also needs a child bone to point to at least 0.4 of a step away,
                    // 0.096 m for a 0.24 m step, and room under 18 parts.
                    if (ahead != null && _bodies.Count < MostTreeParts && (branched || reaching) && Vector3.Distance(bone.position, ahead.position) >= step * 0.4f)
                    {
                        passed = Body(bone, 0.6f);
                        placed[passed] = bone.position;
                        Fit(bone, ahead.position, 0.25f, ahead);
                        var along = (ahead.position - bone.position).normalized;
                        Joint(bone, part, along, Across(along), -35f, 35f, 70f, 70f);
                    }
                    // Children join the new part, or the inherited one where none was made.
                    Enqueue(open, bone, passed, bones);
                }
                return _bodies.Count >= 3;
            }

            private static void Enqueue(Queue<KeyValuePair<Transform, Rigidbody>> open, Transform bone, Rigidbody part, HashSet<Transform> bones)
            {
                for (int i = 0; i < bone.childCount; i++)
                {
                    var child = bone.GetChild(i);
                    if (bones.Contains(child))
                    {
                        // Only children in the skin's bone set are queued.
                        open.Enqueue(new KeyValuePair<Transform, Rigidbody>(child, part));
                    }
                }
            }

            private static int BoneChildren(Transform bone, HashSet<Transform> bones)
            {
                int n = 0;
                for (int i = 0; i < bone.childCount; i++)
                {
                    // Counts child bones only, not other child transforms.
                    if (bones.Contains(bone.GetChild(i)))
                    {
                        n++;
                    }
                }
                return n;
            }

            /// <summary>The largest dimension of any of the model's meshes, by its renderer's scale, or 1 without any.</summary>
            private static float Size(Transform model)
            {
                float size = 0f;
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var mesh = MeshOf(renderer);
                    if (mesh == null)
                    {
                        continue;
                    }
                    var world = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale);
                    // Absolute values keep a mirrored, negative scale from shrinking the size.
                    size = Mathf.Max(size, Mathf.Max(Mathf.Abs(world.x), Mathf.Max(Mathf.Abs(world.y), Mathf.Abs(world.z))));
                }
                return size > 0f ? size : 1f;
            }

            /// <summary>One part for the whole model off the renderer bounds for the whole model.</summary>
            public void Single(Transform model)
            {
                // The model root itself carries the one rigidbody, weight 1.
                Body(model, 1f);
                var outline = new Bounds(Vector3.zero, Vector3.zero);
                bool any = false;
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var mesh = MeshOf(renderer);
                    if (mesh == null)
                    {
                        continue;
                    }
                    var held = mesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = held.center + Vector3.Scale(held.extents, new Vector3(
                            (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        // Each mesh's eight local corners go to the world and back into the
                        // model's space, so the box takes in every renderer's own rotation and
                        // scale.
                        var local = model.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                        if (!any)
                        {
                            outline = new Bounds(local, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            outline.Encapsulate(local);
                        }
                    }
                }
                var pad = model.gameObject.AddComponent<BoxCollider>();
                pad.center = any ? outline.center : Vector3.up * 0.5f;
                // A box is at least 0.1 on each side; with no meshes it is a 1 m cube resting on
                // the origin.
                pad.size = any ? Vector3.Max(outline.size, Vector3.one * 0.1f) : Vector3.one;
                Surface(pad);
            }

            public void Clear()
            {
                foreach (var part in _bodies)
                {
                    if (part == null)
                    {
                        continue;
                    }
                    // Joints and colliders go first, since a joint requires its rigidbody.
                    foreach (var joint in part.GetComponents<Joint>())
                    {
                        UnityEngine.Object.DestroyImmediate(joint);
                    }
                    foreach (var collider in part.GetComponents<Collider>())
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                    }
                    UnityEngine.Object.DestroyImmediate(part);
                }
                // Both lists are emptied together so later parts and weights stay paired.
                _bodies.Clear();
                _weights.Clear();
            }

            public void Finish()
            {
                float total = 0f;
                foreach (var weight in _weights)
                {
                    total += weight;
                }
                for (int i = 0; i < _bodies.Count; i++)
                {
                    var part = _bodies[i];
                    // Mass = total × weight ÷ summed weights, at least 0.1: a single box gets the
                    // whole mass; a humanoid shin gets 20 × 1 ÷ 14 ≈ 1.43 kg.
                    part.mass = Mathf.Max(0.1f, LimpRig._mass * _weights[i] / Mathf.Max(0.01f, total));
                    if (LimpRig._templateBody != null)
                    {
                        part.interpolation = LimpRig._templateBody.interpolation;
                        part.collisionDetectionMode = LimpRig._templateBody.collisionDetectionMode;
                    }
                    // Damping takes the template's value where it is higher than the floor.
                    part.linearDamping = Mathf.Max(LimpRig._templateBody != null ? LimpRig._templateBody.linearDamping : 0f,
                        LinearDamping);
                    part.angularDamping = Mathf.Max(LimpRig._templateBody != null ? LimpRig._templateBody.angularDamping : 0f,
                        AngularDamping);
                    part.solverIterations = SolverPasses;
                    part.solverVelocityIterations = SolverVelocityPasses;
                    part.maxAngularVelocity = MostSpin;
                    part.maxDepenetrationVelocity = MostPushOut;
                }
            }

            private Rigidbody Body(Transform bone, float weight)
            {
                // The weight is stored beside the body so Finish can pair them.
                var body = bone.gameObject.AddComponent<Rigidbody>();
                _bodies.Add(body);
                _weights.Add(weight);
                return body;
            }

            private static void Capsule(Transform bone, Vector3 end, float radiusShare)
            {
                var local = bone.InverseTransformPoint(end);
                // The capsule lies along the bone-local axis nearest the end, with only that
                // axis's length used as its height.
                int axis = LargestAxis(local);
                float length = Mathf.Abs(local[axis]);

                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                capsule.direction = axis;
                var toward = Vector3.zero;
                // Centred halfway along that axis, on the same side as the end point.
                toward[axis] = local[axis] * 0.5f;
                capsule.center = toward;
                capsule.height = length;
                capsule.radius = JointAxes.Radius(length, radiusShare, bone.lossyScale.x, MinPart);
                Surface(capsule);
            }

            /// <summary>
            /// The model's largest skinned mesh, baked in its current pose, as world points thinned to
            /// <see cref="MostSkinPoints"/>, with the bone each point leans on most put in <paramref name="owners"/>
            /// where its weights can be read.  Empty where the mesh can't be read.
            /// </summary>
            private static List<Vector3> SkinPoints(Transform model, HashSet<Transform> bones, List<Transform> owners)
            {
                var points = new List<Vector3>();
                owners.Clear();
                SkinnedMeshRenderer main = null;
                foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.sharedMesh == null)
                    {
                        continue;
                    }
                    if (main == null || skin.sharedMesh.vertexCount > main.sharedMesh.vertexCount)
                    {
                        main = skin;
                    }
                }
                if (main == null)
                {
                    return points;
                }
                var baked = new Mesh();
                try
                {
                    // Baked with its scale in the bone pose the body died in.
                    main.BakeMesh(baked, true);
                    var vertices = BakedVertices;
                    baked.GetVertices(vertices);
                    if (vertices.Count == 0)
                    {
                        return points;
                    }

                    var bounds = default(Bounds);
                    bool any = false;
                    foreach (var bone in bones)
                    {
                        if (!any)
                        {
                            bounds = new Bounds(bone.position, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(bone.position);
                        }
                    }
                    // The baked vertices go through whichever of the renderer's matrices, with its scale or
                    // without, makes them span nearest to the bones' own extent.
                    var unscaled = Matrix4x4.TRS(main.transform.position, main.transform.rotation, Vector3.one);
                    var scaled = main.transform.localToWorldMatrix;
                    // Target span is the bones' bounding diagonal plus 10%.
                    float reach = bounds.size.magnitude * 1.1f;
                    var matrix = Mathf.Abs(Width(vertices, scaled) - reach) < Mathf.Abs(Width(vertices, unscaled) - reach)
                        ? scaled : unscaled;

                    // Every stride-th vertex is kept: 15,000 vertices give a stride of 2 and 7,500
                    // points.
                    int stride = Mathf.Max(1, vertices.Count / MostSkinPoints);
                    var influence = Weights(main, vertices.Count);
                    // Weight indices refer to this renderer's own bone list.
                    var at = main.bones;
                    for (int i = 0; i < vertices.Count; i += stride)
                    {
                        points.Add(matrix.MultiplyPoint3x4(vertices[i]));
                        // Owners are only filled where weights exist; an empty owner list makes
                        // OwnSkin use all the skin.
                        if (influence != null)
                        {
                            int owner = Heaviest(influence[i]);
                            // An index outside the bone list gives a null owner, which OwnSkin
                            // skips.
                            owners.Add(owner >= 0 && owner < at.Length ? at[owner] : null);
                        }
                    }
                }
                catch (Exception err)
                {
                    Jotunn.Logger.LogInfo("[Marks] a body's skin could not be read, its parts take the usual thickness: " + err.Message);
                    // On failure both lists are emptied, so every part falls back to its share of
                    // its length.
                    points.Clear();
                    owners.Clear();
                }
                finally
                {
                    UnityEngine.Object.Destroy(baked);
                }
                return points;
            }

            /// <summary>
            /// A skin's bone weights, or null where its mesh isn't readable or they don't match its vertices.
            /// </summary>
            private static BoneWeight[] Weights(SkinnedMeshRenderer skin, int vertexCount)
            {
                try
                {
                    // Bone weights can only be read from a readable mesh.
                    if (!skin.sharedMesh.isReadable)
                    {
                        return null;
                    }
                    var weights = skin.sharedMesh.boneWeights;
                    // Weights are used only where there is one per vertex, so indices line up with
                    // the baked vertices.
                    return weights != null && weights.Length == vertexCount ? weights : null;
                }
                catch (Exception err)
                {
                    Jotunn.Logger.LogInfo("[Marks] a body's bone weights could not be read, its parts are fitted to all of its skin: " + err.Message);
                    return null;
                }
            }

            /// <summary>The index, within a skin's own bone list, of the bone a vertex leans hardest on.</summary>
            private static int Heaviest(BoneWeight weight)
            {
                // A vertex with no weight has no owner.
                if (weight.weight0 <= 0f && weight.weight1 <= 0f && weight.weight2 <= 0f && weight.weight3 <= 0f)
                {
                    return -1;
                }
                int index = weight.boneIndex0;
                float best = weight.weight0;
                // Strictly greater, so on a tie the earlier bone keeps it.
                if (weight.weight1 > best) { index = weight.boneIndex1; best = weight.weight1; }
                if (weight.weight2 > best) { index = weight.boneIndex2; best = weight.weight2; }
                if (weight.weight3 > best) { index = weight.boneIndex3; }
                return index;
            }

            /// <summary>How far a sample of about 500 of the positions spans through a matrix.</summary>
            private static float Width(IList<Vector3> vertices, Matrix4x4 matrix)
            {
                var outline = new Bounds(matrix.MultiplyPoint3x4(vertices[0]), Vector3.zero);
                // Every count/500-th vertex: 2,000 vertices use every fourth.
                int stride = Mathf.Max(1, vertices.Count / 500);
                for (int i = 0; i < vertices.Count; i += stride)
                {
                    outline.Encapsulate(matrix.MultiplyPoint3x4(vertices[i]));
                }
                // The box's diagonal, compared against the bones' span in SkinPoints.
                return outline.size.magnitude;
            }

            /// <summary>Scratch list for the baked vertices, kept rather than reallocated per body.</summary>
            private static readonly List<Vector3> BakedVertices = new List<Vector3>();

            /// <summary>Scratch list of <see cref="SegmentRadius"/>, kept rather than reallocated per part.</summary>
            private static readonly List<float> SegmentDistances = new List<float>();

            /// <summary>
            /// How far out skin lies from a segment: of the points alongside it within <paramref name="reach"/>,
            /// the distance at <see cref="SkinShare"/> of them sorted, or 0 where fewer than
            /// <see cref="LeastSkinPoints"/> are.
            /// </summary>
            private static float SegmentRadius(List<Vector3> skin, Vector3 from, Vector3 to, float reach)
            {
                var aim = to - from;
                float size = aim.sqrMagnitude;
                // No skin, or a segment under a millimetre, gives 0 and so the fallback radius.
                if (skin.Count == 0 || size < 1e-6f)
                {
                    return 0f;
                }
                var distances = SegmentDistances;
                distances.Clear();
                foreach (var point in skin)
                {
                    // Only points whose projection falls between the ends count, not those past
                    // either end.
                    float t = Vector3.Dot(point - from, aim) / size;
                    if (t < 0f || t > 1f)
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(point, from + aim * t);
                    if (distance <= reach)
                    {
                        distances.Add(distance);
                    }
                }
                if (distances.Count < LeastSkinPoints)
                {
                    return 0f;
                }
                distances.Sort();
                // Taken at 55% of the sorted distances: with 100 points, the 55th nearest.
                return distances[Mathf.Clamp(Mathf.RoundToInt(distances.Count * SkinShare), 0, distances.Count - 1)];
            }

            /// <summary>
            /// A capsule along a bone fitted round the bone's own skin, no wider than <see cref="FitMostOfLength"/>
            /// of its length, or with a radius of <paramref name="fallbackShare"/> of its length where the skin
            /// can't say.
            /// </summary>
            private void Fit(Transform bone, Vector3 end, float fallbackShare, Transform endBone)
            {
                float length = Vector3.Distance(bone.position, end);
                // Skin counts within 0.8 of the length, at least 0.3 m: a 0.5 m part reaches 0.4
                // m.
                float radius = SegmentRadius(OwnSkin(bone, endBone), bone.position, end, Mathf.Max(FitReachLeast, length * FitReach));
                if (radius > 0f)
                {
                    // The fitted radius is capped at 75% of the length plus 0.01: a 0.5 m part is
                    // at most 0.385 wide.
                    CapsuleWorld(bone, end, Mathf.Min(radius, length * FitMostOfLength + MinPart));
                    return;
                }
                Capsule(bone, end, fallbackShare);
            }

            /// <summary>
            /// The skin points of a bone and the bones below it, stopping at <paramref name="endBone"/>, or all the
            /// skin where the points' bones are not known.
            /// </summary>
            private List<Vector3> OwnSkin(Transform bone, Transform endBone)
            {
                // With no bone per point all skin is used.
                if (_skinOwners.Count != _skin.Count)
                {
                    return _skin;
                }
                // The owner map is rebuilt whenever a rig method has assigned a new skin list.
                if (!ReferenceEquals(_byOwnerFor, _skin))
                {
                    _byOwner = new Dictionary<Transform, List<Vector3>>();
                    for (int i = 0; i < _skin.Count; i++)
                    {
                        var owner = _skinOwners[i];
                        if (owner == null)
                        {
                            continue;
                        }
                        List<Vector3> points;
                        if (!_byOwner.TryGetValue(owner, out points))
                        {
                            points = new List<Vector3>();
                            _byOwner[owner] = points;
                        }
                        points.Add(_skin[i]);
                    }
                    _byOwnerFor = _skin;
                }

                var own = new List<Vector3>();
                var open = new Stack<Transform>();
                open.Push(bone);
                while (open.Count > 0)
                {
                    var node = open.Pop();
                    // The end bone and everything below it are left out, so a part does not take
                    // in the next part's skin.
                    if (node == endBone)
                    {
                        continue;
                    }
                    List<Vector3> points;
                    if (_byOwner.TryGetValue(node, out points))
                    {
                        own.AddRange(points);
                    }
                    for (int i = 0; i < node.childCount; i++)
                    {
                        open.Push(node.GetChild(i));
                    }
                }
                return own;
            }

            /// <summary>
            /// Skin points grouped by owning bone, built lazily by OwnSkin.
            /// </summary>
            private Dictionary<Transform, List<Vector3>> _byOwner;
            /// <summary>
            /// The skin list _byOwner was built from, compared by reference.
            /// </summary>
            private List<Vector3> _byOwnerFor;

            /// <summary>A capsule from a radius already in the world, set along the bone in the world.</summary>
            private static void CapsuleWorld(Transform bone, Vector3 end, float radiusWorld)
            {
                var local = bone.InverseTransformPoint(end);
                int axis = LargestAxis(local);
                float along = Mathf.Max(0.00001f, Mathf.Abs(bone.lossyScale.x));

                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                capsule.direction = axis;
                var toward = Vector3.zero;
                toward[axis] = local[axis] * 0.5f;
                capsule.center = toward;
                capsule.height = Mathf.Abs(local[axis]);
                // The world radius, at least MinPart, is turned into local units by the bone's x
                // scale.
                capsule.radius = Mathf.Max(MinPart, radiusWorld) / along;
                Surface(capsule);
            }

            private static void Box(Transform bone, Vector3[] points, float leastWorld)
            {
                var outline = new Bounds(Vector3.zero, Vector3.zero);
                foreach (var world in points)
                {
                    // Points are taken into the bone's space; the bone's origin is always inside,
                    // since the box starts at zero.
                    outline.Encapsulate(bone.InverseTransformPoint(world));
                }
                // Each side at least leastWorld thick.
                float along = leastWorld / Mathf.Max(0.0001f, Mathf.Abs(bone.lossyScale.x));
                var size = outline.size;
                for (int i = 0; i < 3; i++)
                {
                    size[i] = Mathf.Max(size[i], along);
                }
                var box = bone.gameObject.AddComponent<BoxCollider>();
                box.center = outline.center;
                box.size = size;
                Surface(box);
            }

            /// <summary>The head as a sphere, set off from the bone away from the pelvis.</summary>
            private static void Ball(Transform head, float radiusWorld, Vector3 pelvis)
            {
                float along = radiusWorld / Mathf.Max(0.0001f, Mathf.Abs(head.lossyScale.x));
                // Points from the pelvis to the head, in head space, so the ball sits beyond the
                // neck.
                var toward = -head.InverseTransformPoint(pelvis);
                int axis = LargestAxis(toward);
                var into = Vector3.zero;
                // The centre is one radius along the local axis nearest that direction, keeping
                // its sign.
                into[axis] = toward[axis] >= 0f ? along : -along;
                var sphere = head.gameObject.AddComponent<SphereCollider>();
                sphere.radius = along;
                sphere.center = into;
                Surface(sphere);
            }

            /// <summary>
            /// A character joint to the part above, anchored at the bone's origin, with the given twist and swing
            /// limits and the template's projection setting.
            /// </summary>
            private void Joint(Transform bone, Rigidbody to, Vector3 twistWorld, Vector3 swingWorld,
                float lowTwist, float highTwist, float swing1, float swing2)
            {
                var joint = bone.gameObject.AddComponent<CharacterJoint>();
                var twist = bone.InverseTransformDirection(twistWorld);
                var swing = bone.InverseTransformDirection(swingWorld);
                int a = JointAxes.Largest(twist.x, twist.y, twist.z);
                // Twist is the bone-local axis nearest the world twist, signed to match it.
                joint.axis = Unit(a, twist[a]);
                int b = JointAxes.Swing(a, swing.x, swing.y, swing.z);
                joint.swingAxis = Unit(b, swing[b]);
                // Anchored at the bone's origin, where it meets the part it joins.
                joint.anchor = Vector3.zero;
                joint.connectedBody = to;
                // Preprocessing is off; projection follows the template.
                joint.enablePreprocessing = false;
                joint.enableProjection = LimpRig._projection;
                joint.lowTwistLimit = new SoftJointLimit { limit = lowTwist };
                joint.highTwistLimit = new SoftJointLimit { limit = highTwist };
                joint.swing1Limit = new SoftJointLimit { limit = swing1 };
                joint.swing2Limit = new SoftJointLimit { limit = swing2 };
            }

            /// <summary>Gives a collider the template's physics material, where there is a template.</summary>
            private static void Surface(Collider collider)
            {
                if (LimpRig._templateCollider != null)
                {
                    collider.sharedMaterial = LimpRig._templateCollider.sharedMaterial;
                }
            }

            private static Transform Bone(Transform model, Dictionary<string, string> human, string name)
            {
                string bone;
                // A name not in the map gives null.
                if (!human.TryGetValue(name, out bone))
                {
                    return null;
                }
                return Find(model, bone);
            }

            private static Transform Find(Transform parent, string name)
            {
                // Depth-first from the model, itself included; the first transform with the name
                // wins.
                if (parent.name == name)
                {
                    return parent;
                }
                for (int i = 0; i < parent.childCount; i++)
                {
                    var found = Find(parent.GetChild(i), name);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }

            private static Vector3 Beyond(Transform from, Transform to)
            {
                // Extends the last segment by 80% of its length: a thigh at 0 and knee at 0.5 m
                // down give a foot 0.9 m down.
                return to.position + (to.position - from.position) * 0.8f;
            }

            /// <summary>
            /// The bones of the model's skinned mesh with the most bones, and its root bone: the mesh's own where it
            /// is one of them, else the first bone whose parent isn't.  Null where there are no bones.
            /// </summary>
            private static Transform RootBone(Transform model, out HashSet<Transform> bones)
            {
                bones = new HashSet<Transform>();
                SkinnedMeshRenderer with = null;
                foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.bones == null)
                    {
                        continue;
                    }
                    // The skin with the most bones is used; one with a null bone array is skipped.
                    if (with == null || skin.bones.Length > with.bones.Length)
                    {
                        with = skin;
                    }
                }
                if (with == null || with.bones.Length == 0)
                {
                    return null;
                }
                foreach (var bone in with.bones)
                {
                    if (bone != null)
                    {
                        bones.Add(bone);
                    }
                }
                var root = with.rootBone;
                // The skin's own root bone where it is in the set; otherwise the first bone found
                // whose parent is outside it.
                if (root == null || !bones.Contains(root))
                {
                    foreach (var bone in bones)
                    {
                        if (bone.parent == null || !bones.Contains(bone.parent))
                        {
                            root = bone;
                            break;
                        }
                    }
                }
                return root;
            }

            private static int Depth(Transform bone, HashSet<Transform> bones)
            {
                // A leaf gives 0; each child bone level below adds one.
                int depth = 0;
                for (int i = 0; i < bone.childCount; i++)
                {
                    var child = bone.GetChild(i);
                    if (bones.Contains(child))
                    {
                        depth = Mathf.Max(depth, 1 + Depth(child, bones));
                    }
                }
                return depth;
            }

            /// <summary>The child bone with the deepest tree of bones below it.</summary>
            private static Transform Deepest(Transform bone, HashSet<Transform> bones)
            {
                Transform best = null;
                int mostBelow = -1;
                for (int i = 0; i < bone.childCount; i++)
                {
                    var child = bone.GetChild(i);
                    if (!bones.Contains(child))
                    {
                        continue;
                    }
                    int below = Depth(child, bones);
                    // Strictly greater, so the first of equally deep children wins.
                    if (below > mostBelow)
                    {
                        mostBelow = below;
                        best = child;
                    }
                }
                return best;
            }

            /// <summary>The deepest child, past any that sit on the same spot as this bone.</summary>
            private static Transform Ahead(Transform bone, HashSet<Transform> bones)
            {
                var step = Deepest(bone, bones);
                // Children within 1 cm of the bone are passed through, so a part never has zero
                // length.
                while (step != null && Vector3.Distance(step.position, bone.position) < 0.01f)
                {
                    step = Deepest(step, bones);
                }
                return step;
            }

            /// <summary>The bones from here down through each its deepest child to where there are none.</summary>
            private static List<Transform> Longest(Transform root, HashSet<Transform> bones)
            {
                var line = new List<Transform>();
                // Starts with the root itself and ends at a leaf bone.
                for (var step = root; step != null; step = Deepest(step, bones))
                {
                    line.Add(step);
                }
                return line;
            }

            /// <summary>A bone's child bones that have bones below them.</summary>
            private static List<Transform> Legs(Transform bone, HashSet<Transform> bones)
            {
                var legs = new List<Transform>();
                for (int i = 0; i < bone.childCount; i++)
                {
                    var child = bone.GetChild(i);
                    if (bones.Contains(child) && Depth(child, bones) >= 1)
                    {
                        legs.Add(child);
                    }
                }
                return legs;
            }

            /// <summary>Half the thinnest dimension of any of the model's meshes, no less than 0.05, or 0.2 without any.</summary>
            private static float Thickness(Transform model)
            {
                float least = float.MaxValue;
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var mesh = MeshOf(renderer);
                    if (mesh == null)
                    {
                        continue;
                    }
                    var world = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale);
                    least = Mathf.Min(least, Mathf.Min(world.x, Mathf.Min(world.y, world.z)));
                }
                // Half the thinnest dimension, at least 0.05: a 0.3 m mesh gives 0.15.
                return least < float.MaxValue ? Mathf.Max(0.05f, least * 0.5f) : 0.2f;
            }

            private static Mesh MeshOf(Renderer renderer)
            {
                var skin = renderer as SkinnedMeshRenderer;
                if (skin != null)
                {
                    return skin.sharedMesh;
                }
                // Renderers other than skinned and mesh renderers have no mesh here.
                var held = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() : null;
                return held != null ? held.sharedMesh : null;
            }

            /// <summary>A world direction at right angles to another.</summary>
            private static Vector3 Across(Vector3 along)
            {
                // Up is crossed first; a direction within about 0.01 of vertical uses forward
                // instead, so up itself gives (1, 0, 0).
                var across = Vector3.Cross(along, Vector3.up);
                if (across.sqrMagnitude < 0.0001f)
                {
                    across = Vector3.Cross(along, Vector3.forward);
                }
                return across.normalized;
            }

            private static int LargestAxis(Vector3 v)
            {
                return JointAxes.Largest(v.x, v.y, v.z);
            }

            private static Vector3 Unit(int axis, float sign)
            {
                var direction = Vector3.zero;
                // A unit vector on the axis, pointing with the sign given.
                direction[axis] = sign >= 0f ? 1f : -1f;
                return direction;
            }
        }
    }
}
