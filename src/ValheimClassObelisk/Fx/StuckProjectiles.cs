using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    // -----------------------------------------------------------------------
    // A projectile that lands in someone stays there.
    //
    // After a hit the ammunition is destroyed, so a copy of its meshes is
    // made locally, parented to the bone it struck and pointed the way it
    // was travelling.  Only the copy survives.
    //
    // Every hit is first handed to FxNet as FxId.Stuck.  A body keeps a
    // limited number of copies, each for a limited time, and hides them
    // while it is out of range.
    // -----------------------------------------------------------------------
    internal sealed class StuckProjectiles : MonoBehaviour
    {
        private const int Most = 12;
        private const float DeadThick = 0.3f;
        private const float LookEvery = 0.5f;
        private readonly List<Stuck> _stuck = new List<Stuck>();
        private float _nextLook;
        private bool _hidden;
        private static GameObject _lastArrowModel;
        private static bool _lastArrowFlight;

        /// <summary>
        /// Leaves a copy of the projectile or weapon in the target at the
        /// point it struck.  The hit is handed to FxNet first; when it takes
        /// it over, nothing is done here.
        /// </summary>
        public static void Stick(Character target, Vector3 point, Vector3 direction, int projectile, int item, bool thrown,
                                 int which = 0, float seconds = 0f, float stub = 1f)
        {
            // One message carries both kinds of hit. F1 holds the blade index for a thrown weapon
            // and the stub fraction for an arrow, and Flag tells the receiver which it is. When
            // Send returns true the hit is left to FxNet, and nothing is built locally.
            if (target != null && FxNet.Send(new FxMsg { Id = FxId.Stuck, Z1 = FxNet.IdOf(target), A = point, B = direction,
                                                         I1 = projectile, I2 = item, Flag = thrown, F1 = thrown ? (float)which : stub, F2 = seconds }))
            {
                return;
            }
            // A near-zero direction cannot be normalized.
            if (target == null || target.IsDead() || Player.m_localPlayer == null || direction.sqrMagnitude < 1e-6f) return;
            Vector3 shot = point;                 // where it was, before any sink or break
            direction.Normalize();
            BodyAnchors.Anchor anchor;
            if (!BodyAnchors.Strike(target, point, direction, out anchor) || anchor.Bone == null) return;
            bool dropped;
            GameObject stuck = Build(target, anchor.Bone, BodyAnchors.Point(anchor), direction, anchor.Through,
                                     projectile, item, thrown, which, out dropped, stub);
            if (stuck == null) return;
            var holder = target.GetComponent<StuckProjectiles>();
            if (holder == null) holder = target.gameObject.AddComponent<StuckProjectiles>();

            bool player = target is Player;
            bool fromConfig = seconds > 0f;
            // Explicit seconds are used as given. Otherwise a thrown weapon lasts
            // StuckSpearSeconds and an arrow has no limit. On a player either is capped by
            // PlayerMarkSeconds, and an arrow gets that as its limit.
            if (seconds <= 0f)
            {
                seconds = thrown ? BodyFxTune.StuckSpearSeconds : 0f;
                if (player && BodyFxTune.PlayerMarkSeconds > 0f)
                    seconds = seconds > 0f ? Mathf.Min(seconds, BodyFxTune.PlayerMarkSeconds) : BodyFxTune.PlayerMarkSeconds;
            }
            // Until 0 means no time limit. Such a copy only goes when it is destroyed or pushed
            // out by the cap of Most.
            holder.Add(stuck, seconds > 0f ? Time.time + seconds : 0f);
            // A caller-given time is also scheduled with Destroy. Update later drops the null
            // entry.
            if (fromConfig) UnityEngine.Object.Destroy(stuck, seconds);
            if (player && BodyFxTune.PlayerStuckBleed > 0f && Fx.Enabled)
            {
                // A player bleeds from what is stuck in them; the hole depends
                // on whether it is an arrow, a held weapon or a thrown one.
                float hole = !thrown ? BodyFxTune.BleedHoleArrow : dropped ? BodyFxTune.BleedHoleKnife : BodyFxTune.BleedHoleSpear;
                BodyStatusFx.Bleed(target, BodyFxTune.PlayerStuckBleed, 1, false, hole, shot, direction);
            }
        }

        /// <summary>
        /// The copy itself.  target may be null, in which case a fixed
        /// thickness stands in for the body's.  held is whether the copy is
        /// a weapon's own mesh rather than a projectile's.
        /// </summary>
        internal static GameObject Build(Character target, Transform bone, Vector3 point, Vector3 direction, float through,
                                         int projectile, int item, bool thrown, int which, out bool held, float stub = 1f)
        {
            //   bone       the transform it is parented to
            //   point      where it struck, in world space
            //   direction  the way it came in, pointing into the body
            //   through    how far past the surface the point may sit
            held = false;
            Transform origin; bool itemModel; bool turned;
            GameObject model = ModelOf(projectile, item, !thrown, out origin, out itemModel, out turned);
            if (model == null || bone == null || direction.sqrMagnitude < 1e-6f) return null;

            // A weapon's own mesh; of a pair of blades only one piece is kept.
            held = itemModel && projectile == 0;
            // -1 copies every mesh. For a pair, |which| picks one blade in CopyMeshes, modulo the
            // mesh count.
            int which2 = held && IsPair(model) ? Mathf.Abs(which) : -1;
            direction.Normalize();

            // Arrows are sized by the tuning; a thrown weapon keeps its size.
            float scale = thrown ? 1f : Mathf.Clamp(BodyFxTune.StuckArrowSize, 0.1f, 2f);
            GameObject stuck = new GameObject("ClassFx_stuck");
            try
            {
                // It is parented first and then given a world pose, so it follows the bone from
                // then on.
                stuck.transform.SetParent(bone, false);
                stuck.transform.position = point;
                stuck.transform.rotation = Quaternion.LookRotation(direction);
                // The bone's own scale is divided out, mirrored or not.
                Vector3 boneScale = bone.lossyScale;
                // Only the x scale is divided out, so a uniformly scaled bone is assumed. Abs
                // keeps a mirrored bone from flipping the copy, and the 1e-5 floor avoids dividing
                // by zero. Example: lossy x of 0.5 and scale 1 give a local scale of 2, which is
                // world size 1.
                stuck.transform.localScale = Vector3.one * (scale / Mathf.Max(1e-5f, Mathf.Abs(boneScale.x)));

                if (!CopyMeshes(model, origin, stuck.transform, itemModel, which2))
                {
                    UnityEngine.Object.Destroy(stuck);
                    return null;
                }

                // The copy is turned so its tip points along local Z, the
                // way it was travelling.
                if (turned) TurnAround(stuck.transform, model);
                if (held && which2 >= 0) PointOneAhead(stuck.transform);
                else if (held) PointAhead(stuck.transform);

                // How far the tip goes past the surface.
                float front, back;
                Extent(stuck.transform, out front, out back);
                float sink = BodyFxTune.StuckArrowSink;
                bool broke = false; float keepPoint = 0f, keepTurn = 0f;
                if (thrown)
                {
                    // Its own through if there is one; otherwise a thickness
                    // taken from the body, or a fixed one without a body.
                    float need = through > 0.01f ? through
                               : target != null ? Body.Of(target).Radius * 1.5f : DeadThick;
                    // The ceiling is a fraction of the copy's world length. Taking the Min of the
                    // floor and the ceiling keeps the floor from exceeding the ceiling, so the
                    // Clamp is never inverted. Example: front 1.2, back -0.3, scale 1 and a
                    // fraction of 0.5 give a ceiling of 0.75, and need 0.4 plus an outset of 0.1
                    // sinks it 0.5.
                    float ceiling = (front - back) * scale * BodyFxTune.StuckSpearMost;
                    sink = Mathf.Clamp(need + BodyFxTune.StuckSpearOut,
                                       Mathf.Min(BodyFxTune.StuckSpearSink, ceiling), ceiling);
                }
                else if (stub < 1f)
                {
                    // A broken arrow keeps only a stub, cut at a random turn.
                    keepTurn = UnityEngine.Random.value * 100f;
                    // Sink is in world units and Extent is in model units, so sink is divided by
                    // scale here.
                    keepPoint = ArrowRules.BreakAt(front, back, BodyFxTune.StuckArrowSink / scale, stub);
                    broke = BrokenArrow.KeepStub(stuck.transform, keepPoint, keepTurn, 1000f);
                    // No stub could be kept, so the whole arrow sinks deeper instead.
                    if (!broke) sink = Mathf.Max(sink, (front - back) * scale * (1f - Mathf.Clamp01(stub)));
                }
                // The origin is pulled back so the tip, front*scale ahead of it, lands sink past
                // the surface. Example: front 0.6, scale 1 and sink 0.1 put the origin 0.5 short
                // of the point, with the tip 0.1 inside.
                stuck.transform.position = point + direction * (sink - front * scale);
                // Runs after the final position is set. -direction points back out of the body.
                if (broke) BrokenArrow.DropEnd(stuck, projectile, item, keepPoint, keepTurn, -direction);
            }
            catch (Exception)
            {
                UnityEngine.Object.Destroy(stuck);
                throw;
            }
            return stuck;
        }

        /// <summary>The copy, for a caller that does not need to know whether it is held.</summary>
        internal static GameObject Build(Character target, Transform bone, Vector3 point, Vector3 direction, float through,
                                         int projectile, int item, bool thrown = true, int which = 0, float stub = 1f)
        {
            bool held;
            return Build(target, bone, point, direction, through, projectile, item, thrown, which, out held, stub);
        }

        /// <summary>
        /// The same weapon away from a body, with its tip at the given point.
        /// length is how long the copy came out.
        /// </summary>
        internal static GameObject BuildFree(int projectile, int item, Vector3 tip, Vector3 direction, out float length,
                                             float size = 1f, bool arrow = false)
        {
            length = 0f;
            Transform origin; bool itemModel; bool turned;
            GameObject model = ModelOf(projectile, item, arrow, out origin, out itemModel, out turned);
            if (model == null || direction.sqrMagnitude < 1e-6f) return null;
            direction.Normalize();

            GameObject thrown = new GameObject("ClassFx_thrown");
            try
            {
                thrown.transform.position = tip;
                thrown.transform.rotation = Quaternion.LookRotation(direction);
                thrown.transform.localScale = Vector3.one * size;

                if (!CopyMeshes(model, origin, thrown.transform, itemModel))
                {
                    UnityEngine.Object.Destroy(thrown);
                    return null;
                }
                if (turned) TurnAround(thrown.transform, model);
                if (itemModel && projectile == 0) PointAhead(thrown.transform);

                // Moved back so its front end sits at the tip.
                float front, back;
                Extent(thrown.transform, out front, out back);
                length = Mathf.Max(0f, front - back) * size;
                thrown.transform.position = tip - direction * front * size;
            }
            catch (Exception)
            {
                UnityEngine.Object.Destroy(thrown);
                throw;
            }
            return thrown;
        }

        /// <summary>True when a blocking player faces the way something came from.</summary>
        internal static bool Blocked(Character target, Vector3 direction)
        {
            var player = target as Player;
            // Dot at or below zero counts as facing the shot, side-on included.
            return player != null && player.IsBlocking() && Vector3.Dot(player.transform.forward, direction.normalized) <= 0f;
        }

        private void Add(GameObject stuck, float until)
        {
            // Copies destroyed elsewhere are dropped first.
            _stuck.RemoveAll(old => old.Object == null);
            _stuck.Add(new Stuck { Object = stuck, Until = until });
            // Lowered so Update wakes in time for this copy's expiry.
            if (until > 0f) _nextDue = Mathf.Min(_nextDue, until);
            // A new copy takes on the current hidden state. Update only toggles copies when that
            // state changes, so a copy added while hidden would otherwise stay visible.
            stuck.SetActive(!_hidden);
            // From the oldest, so nothing grows without bound.
            while (_stuck.Count > Most)
            {
                // The oldest goes first, including copies with no time limit.
                UnityEngine.Object.Destroy(_stuck[0].Object);
                _stuck.RemoveAt(0);
            }
        }

        // Expires when the first one is due rather than looking every frame,
        // while still looking at the distance every so often.
        private float _nextDue = float.PositiveInfinity;

        private void Update()
        {
            bool look = Time.time >= _nextLook;
            if (!look && Time.time < _nextDue) return;
            // Recomputed from the survivors. It stays infinite when none of them has a time limit.
            _nextDue = float.PositiveInfinity;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _stuck.Count - 1; i >= 0; i--)
            {
                Stuck rune = _stuck[i];
                if (rune.Object == null || rune.Until > 0f && Time.time >= rune.Until)
                {
                    if (rune.Object != null) UnityEngine.Object.Destroy(rune.Object);
                    _stuck.RemoveAt(i);
                }
                else if (rune.Until > 0f && rune.Until < _nextDue) _nextDue = rune.Until;
            }
            // Nothing to hide or show between looks, only removed as expiry comes due.
            if (!look) return;
            _nextLook = Time.time + LookEvery;

            // Hidden while the body is out of range.
            bool near = BodySpots.NearnessAt(transform.position) <= 0f;
            if (near == _hidden) return;
            _hidden = near;
            foreach (Stuck rune in _stuck) rune.Object.SetActive(!near);
        }

        /// <summary>Gives up every copy it made, for when the body is none of its own any more.</summary>
        internal List<GameObject> Release()
        {
            var copies = new List<GameObject>();
            foreach (Stuck rune in _stuck) if (rune.Object != null) copies.Add(rune.Object);
            _stuck.Clear();
            _nextDue = float.PositiveInfinity;
            return copies;
        }

        private void OnDestroy()
        {
            foreach (Stuck rune in _stuck)
                if (rune.Object != null) UnityEngine.Object.Destroy(rune.Object);
            _stuck.Clear();
        }

        private sealed class Stuck { public GameObject Object; public float Until; }

        public static string LastArrowModel
        {
            // Empty until an arrow model has been chosen. "(flight model)" marks a projectile
            // visual rather than an item prefab.
            get { return _lastArrowModel == null ? "" : _lastArrowModel.name + (_lastArrowFlight ? " (flight model)" : ""); }
        }

        /// <summary>
        /// The model to copy.  origin is where its geometry is measured from;
        /// itemModel is whether it is a weapon's own mesh; turned is whether
        /// it has to be turned round so its tip points along local Z.
        /// </summary>
        private static GameObject ModelOf(int projectile, int item, bool arrow, out Transform origin, out bool itemModel, out bool turned)
        {
            origin = null;
            itemModel = false;
            turned = false;

            // An arrow's item prefab is tried first.
            if (arrow && item != 0 && ObjectDB.instance != null)
            {
                var shown = ObjectDB.instance.GetItemPrefab(item);
                if (shown != null && shown.GetComponent<ItemDrop>() != null)
                {
                    origin = shown.transform;
                    // Only an arrow's item prefab is turned, since its tip is not already along Z.
                    turned = true;
                    _lastArrowModel = shown; _lastArrowFlight = false;
                    return shown;
                }
            }

            // A weapon is its own mesh, as it hangs on an item stand.
            if (!arrow && item != 0 && ObjectDB.instance != null)
            {
                var wielded = ObjectDB.instance.GetItemPrefab(item);
                var stand = wielded != null && wielded.GetComponent<ItemDrop>() != null
                          ? ItemStand.GetAttachPrefab(wielded) : null;
                stand = stand != null ? ItemStand.GetAttachGameObject(stand) : null;
                if (stand != null)
                {
                    // The parent is used as origin so the attachment keeps its pose relative to
                    // it.
                    origin = stand.transform.parent;    // the attachment's own pose is carried over
                    itemModel = true;
                    return stand;
                }
            }

            // Otherwise the projectile's own visual.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(projectile) : null;
            var projectileComponent = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (projectileComponent == null) return null;
            origin = prefab.transform;
            if (arrow) { _lastArrowModel = prefab; _lastArrowFlight = true; }
            // Without m_visual, the whole prefab is copied.
            return projectileComponent.m_visual != null ? projectileComponent.m_visual : prefab;
        }

        /// <summary>
        /// Turns the copy so the ammunition's tip points along local Z.
        /// </summary>
        private static void TurnAround(Transform root, GameObject ammo)
        {
            var moved = new List<Transform>();
            // Children are gathered first, because reparenting while enumerating a Transform
            // changes what it enumerates.
            foreach (Transform child in root) moved.Add(child);
            var turn = new GameObject("ClassFx_stuck_turn");
            turn.transform.SetParent(root, false);
            foreach (Transform child in moved) child.SetParent(turn.transform, false);
            turn.transform.localRotation = ArrowTip.Along(ammo, Vector3.forward);
        }

        /// <summary>
        /// Copies the LOD group's first level when there is one, and every
        /// mesh renderer otherwise.
        /// </summary>
        private static bool CopyMeshes(GameObject model, Transform origin, Transform into, bool itemModel, int only = -1)
        {
            // The true argument includes inactive children, which SwitchedOn filters out
            // afterwards.
            var lodGroup = model.GetComponentInChildren<LODGroup>(true);
            var lods = lodGroup != null ? lodGroup.GetLODs() : null;
            Renderer[] level = (lods != null && lods.Length > 0 && lods[0].renderers != null && lods[0].renderers.Length > 0)
                             ? lods[0].renderers
                             : model.GetComponentsInChildren<MeshRenderer>(true);

            Transform space = origin != null ? origin : model.transform;
            // The renderers that actually hold geometry, in a stable order, so a
            // paired weapon keeps one of them.
            var geometry = new List<MeshRenderer>();
            foreach (Renderer value in level)
            {
                var renderer = value as MeshRenderer;
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                // Only pieces that hold a mesh and are switched on.
                if (filter != null && filter.sharedMesh != null && renderer.enabled
                    && SwitchedOn(renderer.transform, model.transform)) geometry.Add(renderer);
            }

            bool any = false;
            for (int i = 0; i < geometry.Count; i++)
            {
                // Example: with only 1 and two meshes the second is kept; with one mesh, index 0
                // is always kept.
                if (only >= 0 && i != (only % geometry.Count)) continue;
                MeshRenderer renderer = geometry[i];
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                var copy = new GameObject("ClassFx_stuck_part");
                copy.transform.SetParent(into, false);
                // Placed as it sits relative to the origin; a weapon's own
                // mesh is measured from the model's root.
                Vector3 position = space.InverseTransformPoint(renderer.transform.position);
                // A weapon's own mesh is offset by the model root, so the root sits at the copy's
                // origin.
                if (itemModel) position -= space.InverseTransformPoint(model.transform.position);
                copy.transform.localPosition = position;
                copy.transform.localRotation = Quaternion.Inverse(space.rotation) * renderer.transform.rotation;
                // Keeps each part's scale relative to the origin.
                Vector3 local = renderer.transform.lossyScale, parent = space.lossyScale;
                copy.transform.localScale = new Vector3(local.x / Mathf.Max(1e-5f, parent.x),
                                                        local.y / Mathf.Max(1e-5f, parent.y),
                                                        local.z / Mathf.Max(1e-5f, parent.z));
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer2 = copy.AddComponent<MeshRenderer>();
                renderer2.sharedMaterials = renderer.sharedMaterials;
                // Shadows are off for the copies.
                renderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The farthest and nearest extent of the meshes along the root's
        /// local Z axis.
        /// </summary>
        internal static void Extent(Transform root, out float front, out float back)
        {
            // Sentinels. If no mesh is found, front stays below back.
            front = float.MinValue;
            back = float.MaxValue;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
            {
                Bounds b = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                                     (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Corners go through each part's own transform into root space. This means
                    // turns and part scales count, while the root's own scale does not.
                    float depth = root.InverseTransformPoint(filter.transform.TransformPoint(corner)).z;
                    front = Mathf.Max(front, depth);
                    back = Mathf.Min(back, depth);
                }
            }
            // Nothing measured leaves both at zero.
            if (front < back) { front = 0f; back = 0f; }
        }

        /// <summary>
        /// Puts the model's long way along local Z, toward whichever end
        /// reaches farther from the root.
        /// </summary>
        private static void PointAhead(Transform root)
        {
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
            {
                Bounds b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                                     (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            Vector3 size = max - min;
            // If no mesh was measured, min is still MaxValue and size is negative.
            if (size.x < 0f) return;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Vector3 from = Vector3.zero;
            // The end farther from the root becomes the tip. Example: max 0.9 and min -0.2 on the
            // long axis give +1.
            from[axis] = max[axis] >= -min[axis] ? 1f : -1f;
            var moved = new List<Transform>();
            foreach (Transform child in root) moved.Add(child);
            var turn = new GameObject("ClassFx_stuck_turn");
            turn.transform.SetParent(root, false);
            foreach (Transform child in moved) child.SetParent(turn.transform, false);
            turn.transform.localRotation = Quaternion.FromToRotation(from, Vector3.forward);
        }

        /// <summary>
        /// For one blade of a pair: points the first mesh's long axis along
        /// local Z, with the end farther from the root as its point, and
        /// centres it across the axis.
        /// </summary>
        private static void PointOneAhead(Transform root)
        {
            MeshFilter source = root.GetComponentInChildren<MeshFilter>();
            if (source == null) return;
            Bounds b = source.sharedMesh.bounds;
            Vector3 extents = b.extents;
            int axis = extents.x >= extents.y && extents.x >= extents.z ? 0 : extents.y >= extents.z ? 1 : 2;
            Vector3 far = Vector3.zero;
            far[axis] = extents[axis];
            Vector3 nearEnd = root.InverseTransformPoint(source.transform.TransformPoint(b.center + far));
            Vector3 farEnd = root.InverseTransformPoint(source.transform.TransformPoint(b.center - far));
            // Whichever end lies farther from the root origin becomes the point.
            bool nearNear = nearEnd.sqrMagnitude >= farEnd.sqrMagnitude;
            Vector3 point = nearNear ? nearEnd : farEnd;
            Vector3 butt = nearNear ? farEnd : nearEnd;
            // Zero length would make FromToRotation meaningless.
            if ((point - butt).sqrMagnitude < 1e-10f) return;       // no measurable length: left as it is
            var turn = new GameObject("ClassFx_stuck_turn");
            turn.transform.SetParent(root, false);
            source.transform.SetParent(turn.transform, false);
            // Straight from one end to the other.
            turn.transform.localRotation = Quaternion.FromToRotation((point - butt).normalized, Vector3.forward);
            // The middle of the blade is moved onto the axis.
            Vector3 pivot = turn.transform.localRotation * ((point + butt) * 0.5f);
            // Only x and y are zeroed, so the blade is centred across the axis but keeps its depth
            // along it.
            turn.transform.localPosition = new Vector3(-pivot.x, -pivot.y, 0f);
        }

        /// <summary>
        /// A pair is a two-handed knife weapon: two blades, of which only one
        /// is copied.
        /// </summary>
        private static bool IsPair(GameObject model)
        {
            ItemDrop drop = null;
            // It walks up from the model, because the attach object can sit below the prefab that
            // holds the ItemDrop.
            for (Transform c = model.transform; c != null && drop == null; c = c.parent) drop = c.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            return shared != null && shared.m_skillType == Skills.SkillType.Knives && shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }

        /// <summary>
        /// A deactivated piece stays out of the copy, and so does one under
        /// one that is off, up to the model.
        /// </summary>
        private static bool SwitchedOn(Transform part, Transform model)
        {
            for (Transform step = part; step != null; step = step.parent)
            {
                if (!step.gameObject.activeSelf) return false;
                // It stops at the model, so the state of anything above the model is not checked.
                if (step == model) break;
            }
            return true;
        }
    }

    // -----------------------------------------------------------------------
    // Hooks
    //
    // Projectile.OnHit destroys the projectile almost at once, so the copy
    // is made at the hit itself, once for the first hit.
    // -----------------------------------------------------------------------
    [HarmonyPatch]
    internal static class StuckProjectileHooks
    {
        [HarmonyPatch(typeof(Projectile), "OnHit"), HarmonyPrefix]
        private static void Projectile_OnHit_Prefix(bool ___m_didHit, out bool __state) { __state = ___m_didHit; }

        [HarmonyPatch(typeof(Projectile), "OnHit"), HarmonyPostfix]
        private static void Projectile_OnHit_Postfix(Projectile __instance, Collider collider, Vector3 hitPoint,
                                                     bool water, Vector3 normal, bool __state,
                                                     bool ___m_didHit, ZNetView ___m_nview)
        {
            try
            {
                if (__state || !___m_didHit || __instance == null) return;
                int outcome;
                ArrowOutcome? mark = ArrowHooks.Hit(__instance, collider, hitPoint, normal, water, out outcome);
                // Only a shot that left no other mark, or a shot or a stub
                // in a creature, is copied here.
                if (mark.HasValue && mark.Value != ArrowOutcome.InCreature && mark.Value != ArrowOutcome.StubInCreature) return;
                float stub = mark.GetValueOrDefault() == ArrowOutcome.StubInCreature ? 0.4f : 1f;
                if (water || collider == null) return;
                // A thrown weapon is handled by its own thrower.
                if (ThrownWeapons.IsTracked(__instance)) return;

                // A kept body is pushed by the hit rather than being a character.
                Character body = collider.GetComponentInParent<Character>();
                var kept = body == null ? collider.GetComponentInParent<KeptBody>() : null;
                // A kept body is pushed by any projectile, before the skill check.
                if (kept != null) BodyPush.Knock(kept, collider, hitPoint, __instance.transform.forward, __instance.m_attackForce);
                Skills.SkillType skill = __instance.m_skill;

                if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows
                    && skill != Skills.SkillType.Spears) return;

                if (body == null)
                {
                    if (kept != null && (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows))
                        kept.StickArrow(collider, hitPoint, __instance.transform.forward,
                                        PrefabIdOf(__instance), outcome != 0 ? outcome : ItemShown(__instance, ___m_nview), stub);
                    return;
                }
                if (body.IsDead()
                    || StuckProjectiles.Blocked(body, __instance.transform.forward)) return;

                int item = outcome != 0 ? outcome : ItemShown(__instance, ___m_nview);
                // Of the three skills passed, only Spears counts as thrown.
                bool thrown = skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows;
                StuckProjectiles.Stick(body, hitPoint, __instance.transform.forward, PrefabIdOf(__instance), item, thrown, stub: stub);
            }
            catch (Exception ex)
            {
                // Exceptions are logged so the game's own OnHit carries on.
                Jotunn.Logger.LogWarning("[ClassFx] could not leave a projectile in its target: " + ex.Message);
            }
        }

        // The projectile's prefab, as the id its copy is built from.
        private static int PrefabIdOf(Projectile projectile)
        {
            // The stable hash of the prefab name is what ZNetScene.GetPrefab looks up in ModelOf.
            return StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(projectile.gameObject));
        }

        // What the projectile is showing as its item: the hash of its visual's name.
        private static int ItemShown(Projectile projectile, ZNetView view)
        {
            string visual;
            // 0 means no changed visual, so ModelOf falls back to the projectile's prefab.
            return projectile.m_canChangeVisuals && view != null && view.IsValid()
                   && view.GetZDO().GetString(ZDOVars.s_visual, out visual) && !string.IsNullOrEmpty(visual)
                 ? StringExtensionMethods.GetStableHashCode(visual) : 0;
        }

        private static int _knifeHits;

        /// <summary>A thrown knife that hits leaves a copy of the local player's weapon.</summary>
        [HarmonyPatch(typeof(Character), "Damage"), HarmonyPostfix]
        private static void Character_Damage_Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || !hit.m_ranged || hit.m_skill != Skills.SkillType.Knives) return;
                if (__instance == null || __instance.IsDead() || StuckProjectiles.Blocked(__instance, hit.m_dir)) return;
                var attacker = hit.GetAttacker() as Player;
                // Only the local player's hits count, and the copy is of the weapon held at the
                // time of the damage.
                ItemDrop.ItemData weapon = attacker != null && attacker == Player.m_localPlayer ? attacker.GetCurrentWeapon() : null;
                if (weapon == null || weapon.m_dropPrefab == null) return;
                StuckProjectiles.Stick(__instance, hit.m_point, hit.m_dir, 0,
                                       StringExtensionMethods.GetStableHashCode(weapon.m_dropPrefab.name), true, _knifeHits++ & 1);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ClassFx] could not leave a thrown knife in its target: " + ex.Message);
            }
        }
    }
}
