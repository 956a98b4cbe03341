/*
 * Shows an arrow snapping in two. Keep moves every mesh renderer under a root onto a cut copy of
 * the FxAssets.ArrowCut material and gives the shader a kept range along the root's local z, with
 * a jagged edge on each broken side. KeepStub keeps the stub from breakAt onward. DropEnd builds a
 * second copy that keeps only the part up to breakAt, and Fall turns that copy into a tumbling
 * physics piece. Snapped adds splinters and a snap sound at the break. Cut copies are cached per
 * source material, and falling pieces share one capped queue across all arrows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class BrokenArrow
    {
        /// <summary>
        /// Counts Keep calls that applied the cut (Cuts) and those that gave up because the root or
        /// the cut material was missing (Whole).
        /// </summary>
        public static int Cuts;
        public static int Whole;
        /// <summary>
        /// Shader name of the material most recently copied by CutOf, or empty when that material
        /// had no shader; cache hits leave it unchanged.
        /// </summary>
        public static string LastSource = "";

        /// <summary>
        /// How long each dropped arrow end lives before it destroys itself.
        /// </summary>
        public const float Seconds = 60f;

        /// <summary>
        /// Sent to the shader for a broken side's jagged edge; an intact side gets 0.
        /// </summary>
        private const float Jag = 0.06f;
        /// <summary>
        /// Launch speeds DropEnd passes to Fall: KickBack along the away direction, KickUp straight
        /// up.
        /// </summary>
        private const float KickBack = 1.1f;
        private const float KickUp = 1.3f;
        private const float Tumble = 7f;
        /// <summary>
        /// World radius of a falling piece's capsule; Fall divides it by the piece's scale.
        /// </summary>
        private const float Thick = 0.025f;
        private const float AngularDamping = 1.5f;
        /// <summary>
        /// Low bound for a dropped end, so its kept range runs from far behind up to the break.
        /// </summary>
        private const float Open = -1000f;
        /// <summary>
        /// Cap on falling pieces alive at once; the oldest are destroyed first.
        /// </summary>
        private const int MostFalling = 40;

        /// <summary>
        /// Tried in order by Snap; the first name the scene has a prefab for becomes the snap
        /// sound.
        /// </summary>
        private static readonly string[] SnapSounds =
        {
            "sfx_arrow_hit",
            "sfx_wood_hit",
            "sfx_wood_break",
        };

        /// <summary>
        /// One cut copy per original material, shared by every renderer using it; a copy that has
        /// been destroyed is rebuilt on its next use.
        /// </summary>
        private static readonly Dictionary<Material, Material>
            Cut = new Dictionary<Material, Material>();
        /// <summary>
        /// Pieces handed to Fall, oldest first; entries already destroyed by their own timer stay
        /// here until dequeued.
        /// </summary>
        private static readonly Queue<GameObject>
            Falling = new Queue<GameObject>();
        /// <summary>
        /// One block reused for every renderer; it is cleared before each so no value carries over
        /// from the previous renderer.
        /// </summary>
        private static readonly MaterialPropertyBlock CutBlock
            = new MaterialPropertyBlock();
        private static readonly int RowX = Shader.PropertyToID("_CutRowX");
        private static readonly int RowY = Shader.PropertyToID("_CutRowY");
        private static readonly int RowZ = Shader.PropertyToID("_CutRowZ");
        private static readonly int LowId = Shader.PropertyToID("_CutLow");
        private static readonly int HighId = Shader.PropertyToID("_CutHigh");
        private static readonly int JagLowId = Shader.PropertyToID("_JagLow");
        private static readonly int JagHighId = Shader.PropertyToID("_JagHigh");
        private static readonly int SeedId = Shader.PropertyToID("_CutSeed");

        /// <summary>
        /// Once the search has run, a miss is never retried, and no snap sound plays after that.
        /// </summary>
        private static GameObject _snap;
        private static bool _snapLooked;
        /// <summary>
        /// -1 means the item layer has not been resolved.
        /// </summary>
        private static int _itemLayer = -1;

        public static bool Keep(Transform root, float low, float high,
                                bool lowBroken, bool highBroken, float seed)
        {
            Material source = FxAssets.ArrowCut;
            if (root == null || source == null) { Whole += 1; return false; }
            // The true flag includes inactive children, so renderers that are switched off now are
            // cut too.
            foreach (MeshRenderer renderer
                     in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The array is edited slot by slot and takes effect only when assigned back; a
                // null slot stays null.
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = CutOf(mats[i], source);
                renderer.sharedMaterials = mats;
                // Maps renderer space into root space; its first three rows let every nested or
                // offset mesh measure the cut in the same root frame.
                Matrix4x4 local = root.worldToLocalMatrix
                                  * renderer.transform.localToWorldMatrix;
                MaterialPropertyBlock block = CutBlock;
                block.Clear();
                block.SetVector(RowX, local.GetRow(0));
                block.SetVector(RowY, local.GetRow(1));
                block.SetVector(RowZ, local.GetRow(2));
                block.SetFloat(LowId, low);
                block.SetFloat(HighId, high);
                block.SetFloat(JagLowId, lowBroken ? Jag : 0f);
                block.SetFloat(JagHighId, highBroken ? Jag : 0f);
                block.SetFloat(SeedId, seed);
                renderer.SetPropertyBlock(block);
            }
            Cuts += 1;
            return true;
        }

        public static bool KeepStub(Transform root, float breakAt,
                                    float seed, float upTo = 1000f)
        {
            // DropEnd gives the loose end the opposite range. Example: breakAt 0.3 keeps 0.3..1000
            // here, jagged at 0.3, and -1000..0.3 on the end, jagged at its high side.
            return Keep(root, breakAt, upTo, true, false, seed);
        }

        public static void DropEnd(GameObject stub, int projectile, int ammo,
                                   float breakAt, float seed, Vector3 away)
        {
            // When stub is null or effects are off, nothing happens, not even the snap.
            if (stub == null || !Fx.Enabled) return;
            Vector3 at = stub.transform.TransformPoint(
                new Vector3(0f, 0f, breakAt));
            GameObject end = null;
            try
            {
                float len;
                end = StuckProjectiles.BuildFree(projectile, ammo,
                    stub.transform.position, stub.transform.forward,
                    out len, size: 1f, arrow: true);
                if (end != null)
                {
                    // Scheduled first, so the end never outlives Seconds; the failure paths below
                    // destroy it at once.
                    UnityEngine.Object.Destroy(end, BrokenArrow.Seconds);
                    end.transform.SetPositionAndRotation(
                        stub.transform.position, stub.transform.rotation);
                    // Uniform scale taken from the stub's world z scale, with the sign dropped.
                    end.transform.localScale = Vector3.one
                                               * Mathf.Abs(stub.transform.lossyScale.z);
                    if (Keep(end.transform, Open, breakAt, false, true, seed))
                    {
                        float front, back;
                        StuckProjectiles.Extent(end.transform, out front,
                                                out back);
                        // front from Extent is not used; the collider spans from the rear extent
                        // to the break.
                        Fall(end, back, breakAt, away,
                             KickBack, KickUp);
                    }
                    else UnityEngine.Object.Destroy(end);
                }
            }
            catch (Exception error)
            {
                // A half-built end is removed and the failure logged; the splinters and sound
                // below still play.
                if (end != null) UnityEngine.Object.Destroy(end);
                Jotunn.Logger.LogWarning(
                    "[ClassFx] the end of a broken arrow could not be made: "
                    + error.Message);
            }
            Snapped(at, away);
        }

        public static void Snapped(Vector3 at, Vector3 away)
        {
            Splinters(at, away);
            Snap(at);
        }

        public static void Fall(GameObject piece, float back, float front,
                                Vector3 away, float speed, float up)
        {
            // If the layer does not exist, the value stays -1 and layers are left unchanged; the
            // lookup then repeats on the next call.
            if (_itemLayer < 0)
                _itemLayer = LayerMask.NameToLayer("item");
            if (_itemLayer >= 0)
                foreach (Transform t in piece.GetComponentsInChildren<Transform>())
                    t.gameObject.layer = _itemLayer;

            // Collider sizes are in local units, so world sizes are divided by scale; the 0.0001
            // floor avoids dividing by zero.
            Vector3 scale = piece.transform.lossyScale;
            float depth = Mathf.Max(0.0001f, Mathf.Abs(scale.z));
            float girth = Mathf.Max(0.0001f, Mathf.Abs(scale.x));
            CapsuleCollider collider = piece.AddComponent<CapsuleCollider>();
            collider.direction = 2;
            // At least 0.05 world units long. Example: back -0.6, front 0.2, scale 1 gives height
            // 0.8 and centre z -0.2.
            collider.height = Mathf.Max(0.05f / depth, front - back);
            collider.radius = Thick / girth;
            collider.center = new Vector3(0f, 0f, (front + back) * 0.5f);

            Rigidbody body = piece.AddComponent<Rigidbody>();
            body.mass = 0.05f;
            body.angularDamping = AngularDamping;
            body.collisionDetectionMode
                = CollisionDetectionMode.ContinuousDynamic;
            // A near-zero away falls back to straight up.
            Vector3 direction = away.sqrMagnitude > 1e-6f
                ? away.normalized : Vector3.up;
            // With DropEnd's values: the normalised away times 1.1, plus 1.3 upward, plus up to
            // 0.5 of random jitter.
            body.linearVelocity = direction * speed
                                  + Vector3.up * up
                                  + UnityEngine.Random.insideUnitSphere * 0.5f;
            body.angularVelocity = UnityEngine.Random.onUnitSphere * Tumble;

            Falling.Enqueue(piece);
            // Pieces from any caller count toward the cap; null entries were already destroyed.
            while (Falling.Count > MostFalling)
            {
                GameObject spent = Falling.Dequeue();
                if (spent != null) UnityEngine.Object.Destroy(spent);
            }
        }

        private static Material CutOf(Material own, Material source)
        {
            if (own == null) return null;
            Material made;
            if (Cut.TryGetValue(own, out made) && made != null) return made;
            made = new Material(source) { name = "ClassFx_cut_" + own.name };
            LastSource = own.shader != null ? own.shader.name : "";
            // _MainTex is preferred, otherwise the first property holding a texture; with neither,
            // no texture is copied.
            string tex = own.HasProperty("_MainTex") ? "_MainTex"
                                                      : FirstTexture(own);
            if (tex != null)
            {
                made.SetTexture("_MainTex", own.GetTexture(tex));
                made.SetTextureScale("_MainTex", own.GetTextureScale(tex));
                made.SetTextureOffset("_MainTex", own.GetTextureOffset(tex));
            }
            if (own.HasProperty("_Color"))
                made.SetColor("_Color", own.GetColor("_Color"));
            if (own.HasProperty("_BumpMap")
                && own.GetTexture("_BumpMap") != null)
            {
                made.SetTexture("_BumpMap", own.GetTexture("_BumpMap"));
                made.SetFloat("_BumpOn", 1f);
            }
            if (own.HasProperty("_Glossiness"))
                made.SetFloat("_Glossiness", own.GetFloat("_Glossiness"));
            if (own.HasProperty("_Metallic"))
                made.SetFloat("_Metallic", own.GetFloat("_Metallic"));
            // Queue 2450 up to but not including 3000 is Unity's alpha-test range. Such materials,
            // or ones with _ALPHATEST_ON, keep their cutoff, which defaults to 0.5.
            if ((own.renderQueue >= 2450 && own.renderQueue < 3000)
                || own.IsKeywordEnabled("_ALPHATEST_ON"))
                made.SetFloat("_Cutoff", own.HasProperty("_Cutoff")
                    ? own.GetFloat("_Cutoff") : 0.5f);
            Cut[own] = made;
            return made;
        }

        private static string FirstTexture(Material material)
        {
            foreach (string name in material.GetTexturePropertyNames())
                if (material.GetTexture(name) != null) return name;
            return null;
        }

        private static void Splinters(Vector3 at, Vector3 away)
        {
            GameObject root = Fx.Root("arrow_snap", at, 1.5f);
            if (root == null) return;
            // Aims the forward cone along away, so splinters fly that way.
            root.transform.rotation = Quaternion.LookRotation(
                away.sqrMagnitude > 1e-6f ? away : Vector3.up);
            Fx.Layer(root, new FxSpec
            {
                Name = "splinters",
                Texture = "fx_shard",
                Additive = false,
                Burst = 9,
                LifeMin = 0.5f, LifeMax = 0.9f,
                SpeedMin = 1.2f, SpeedMax = 3.0f,
                SizeMin = 0.020f, SizeMax = 0.045f,
                ColorA = new Color(0.55f, 0.40f, 0.24f),
                ColorB = new Color(0.36f, 0.25f, 0.14f),
                Gravity = 2.2f, Drag = 0.8f,
                Shape = FxShape.ConeForward, ConeAngle = 55f,
                ShapeRadius = 0.02f, Spin = 400f,
                Intensity = 1.0f,
            });
        }

        private static void Snap(Vector3 at)
        {
            // The search runs on the first call after the scene exists; calls made before that
            // return silently.
            if (!_snapLooked && ZNetScene.instance != null)
            {
                _snapLooked = true;
                foreach (string name in SnapSounds)
                {
                    _snap = ZNetScene.instance.GetPrefab(name);
                    if (_snap != null) break;
                }
            }
            if (_snap == null) return;
            // With the flag set, the spawned copy's ZNetView is not initialised, so the copy stays
            // local. The previous value is restored even if Instantiate throws.
            bool wasDisabled = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                UnityEngine.Object.Destroy(
                    UnityEngine.Object.Instantiate(
                        _snap, at, Quaternion.identity), 3f);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasDisabled;
            }
        }
    }
}
