/*
 * Gives a limp physics body to dead creatures that the game does not give one. Register, hooked up
 * by Init, clones the Draugr_ragdoll prefab and strips it down to a networked Ragdoll carrying
 * this component, so it must run before Wants can return true. Decide and Judge rule per creature
 * prefab whether a body is allowed and which LimpShape it takes, and cache the answer. At a death,
 * Spawn writes the creature's prefab hash and scale into the new object's ZDO and then builds it.
 * Any copy of the object can later rebuild its look from those two values through Build, and
 * Stiffen remakes it as one rigid part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// One component per spawned body; it turns the stripped ragdoll prefab into the look and
    /// rigidbodies of a named creature.
    /// </summary>
    internal sealed class LimpBody : MonoBehaviour
    {
        private string _creature = "";
        private bool _built;
        /// <summary>
        /// Once set, Build uses LimpShape.Stiff in place of the decided shape.
        /// </summary>
        private bool _stiff;
        /// <summary>
        /// True for both the Ecto and Ooze shapes; _ooze marks the Ooze subset only.
        /// </summary>
        private bool _ecto;
        private bool _ooze;
        /// <summary>
        /// Every transform under our Visual right after a build; Rehang uses it to tell model parts
        /// from objects attached to them later.
        /// </summary>
        private HashSet<Transform> _modelParts;
        /// <summary>
        /// Milliseconds taken by the most recent LimpRig build, worked out from Stopwatch ticks.
        /// </summary>
        internal static float LastBuildMs;
        public bool Built => _built;
        public string CreatureName => _creature;

        /// <summary>
        /// Checked first in Judge, so these names get their shape even where later rules would
        /// refuse them; unlike the sets below, this lookup is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, LimpShape> Kinds = new Dictionary<string, LimpShape>
        {
            {"Skeleton", LimpShape.Humanoid}, {"Serpent", LimpShape.Chain}, {"Seeker", LimpShape.Hub}
        };

        private static readonly HashSet<string> NoBody = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Mistile", "Hive", "Tendril", "Tendril_back", "TentaRoot", "TentaRoot_wild", "staff_greenroots_tentaroot", "piece_TrainingDummy", "BogWitchKvastur", "TrollFrost", "Skeleton_Friendly", "FrozenKing_p3", "StoneGolem" };
        private static readonly HashSet<string> Spirits = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Ghost", "Ghost_old", "Ghost_sleeping", "Ghost_Void", "Wraith", "FrostWisp", "ShadowPerson" };
        private static readonly HashSet<string> Floats = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Serpent", "BonemawSerpent", "Leech", "Leech_cave" };

        public const string PrefabName = "vwc_body";
        private const string TemplateName = "Draugr_ragdoll";
        private static bool _registered;
        private static GameObject _prefab;

        /// <summary>
        /// Cache filled by Decide: a null value means the prefab is allowed and its shape sits in
        /// Shapes, while any text is the reason it is refused.
        /// </summary>
        private static readonly Dictionary<string, string> Reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, LimpShape> Shapes = new Dictionary<string, LimpShape>(StringComparer.OrdinalIgnoreCase);

        private static readonly int OfKey = "vwc_body_of".GetStableHashCode();
        private static readonly int ScaleKey = "vwc_body_scale".GetStableHashCode();
        /// <summary>
        /// Private fields reached by reflection: Build overwrites the ragdoll's body list and Setup
        /// reads the creature's push force.
        /// </summary>
        private static readonly FieldInfo RagdollBodies = AccessTools.Field(typeof(Ragdoll), "m_bodies");
        private static readonly FieldInfo PushForce = AccessTools.Field(typeof(Character), "m_pushForce");
        /// <summary>
        /// Keyed by the stable hash of the prefab name; true when the game's own death effects
        /// already spawn a Ragdoll.
        /// </summary>
        private static readonly Dictionary<int, bool> GameGivesBody = new Dictionary<int, bool>();

        public static void Init()
        {
            // Deferred until vanilla prefabs exist, because the clone needs the Draugr_ragdoll
            // template.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // Keeps a repeated event from cloning and adding the prefab twice.
            if (_registered) return;
            try
            {
                var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, TemplateName);
                if (clone == null || clone.GetComponent<Ragdoll>() == null || clone.GetComponent<ZNetView>() == null)
                {
                    Jotunn.Logger.LogWarning("[Marks] the body for creatures without one could not be made: Draugr_ragdoll has changed");
                    return;
                }
                // Leaves only Transform, ZNetView and Ragdoll, since each instance builds its own
                // model later.
                foreach (Transform child in clone.transform.Children()) UnityEngine.Object.DestroyImmediate(child.gameObject);
                foreach (Component component in clone.GetComponents<Component>())
                {
                    if (!(component is Transform) && !(component is ZNetView) && !(component is Ragdoll)) UnityEngine.Object.DestroyImmediate(component);
                }
                var ragdoll = clone.GetComponent<Ragdoll>();
                ragdoll.m_mainModel = null;
                ragdoll.m_lootSpawnJoint = null;
                ragdoll.m_float = false;
                // With the template's model and loot joint cleared, the ragdoll hands out drops
                // itself.
                ragdoll.m_dropItems = true;
                clone.AddComponent<LimpBody>();
                PrefabManager.Instance.AddPrefab(clone);
                _prefab = clone;
                _registered = true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Marks] the body for creatures without one could not be made: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when a body may be made, else a short reason; shape is only meaningful on
        /// null. The cache stores null answers too, so TryGetValue succeeding with null means
        /// "allowed", and the shape comes from Shapes.
        /// </summary>
        internal static string Decide(GameObject prefab, out LimpShape shape)
        {
            shape = LimpShape.Hub;
            if (prefab == null) return "no prefab";
            if (Reasons.TryGetValue(prefab.name, out string cached))
            {
                if (cached == null) shape = Shapes[prefab.name];
                return cached;
            }
            cached = Judge(prefab, out shape);
            Reasons[prefab.name] = cached;
            if (cached == null) Shapes[prefab.name] = shape;
            return cached;
        }

        private static string Judge(GameObject prefab, out LimpShape shape)
        {
            shape = LimpShape.Hub;
            var character = prefab.GetComponent<Character>();
            if (character == null || character is Player) return "not a creature";
            if (Kinds.TryGetValue(prefab.name, out shape)) return null;
            if (NoBody.Contains(prefab.name) || prefab.name.IndexOf("TentaRoot", StringComparison.OrdinalIgnoreCase) >= 0) return "object or no remains";
            if (Spirits.Contains(prefab.name) || prefab.name.IndexOf("Aspect", StringComparison.OrdinalIgnoreCase) >= 0) { shape = LimpShape.Ecto; return null; }
            if (prefab.name.StartsWith("Blob", StringComparison.OrdinalIgnoreCase) || string.Equals(prefab.name, "Bonemass", StringComparison.OrdinalIgnoreCase)) { shape = LimpShape.Ooze; return null; }
            if (LeavesPuddle(prefab.name)) return "bursts into a puddle";
            if (character.m_faction == Character.Faction.PlayerSpawned || character.m_faction == Character.Faction.TrainingDummy || prefab.name.EndsWith("_spiritcaller", StringComparison.OrdinalIgnoreCase)) return "a player's summon or a dummy";
            // A death effect that is itself a Character means the creature turns into something
            // else, so it leaves no corpse.
            foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
            {
                if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
                if (effect.m_prefab.GetComponent<Character>() != null) return "turns into " + effect.m_prefab.name;
            }
            var visual = prefab.transform.Find("Visual");
            if (visual == null || visual.GetComponentInChildren<Renderer>(true) == null) return "no model";
            string name = prefab.name;
            // A humanoid rig wins; otherwise a name containing Serpent or Leech gives a jointed
            // chain, and anything else gets a hub shape.
            shape = LimpRig.IsHumanoid(visual) ? LimpShape.Humanoid : name.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Leech", StringComparison.OrdinalIgnoreCase) >= 0 ? LimpShape.Chain : LimpShape.Hub;
            return null;
        }

        internal static bool LeavesPuddle(string prefabName)
        {
            return prefabName != null && (prefabName.StartsWith("Blob", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "Writhan", StringComparison.OrdinalIgnoreCase));
        }

        internal static void Prepare(Character creature)
        {
            // Only creatures that play a death animation and would get our body are prepared,
            // using the prefab's Visual rather than the live one; if the prefab is not found, null
            // is passed.
            if (creature == null || !creature.m_deathAnimation || !Wants(creature)) return;
            var original = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(creature.gameObject));
            LimpRig.Prepare(original != null ? original.transform.Find("Visual") : null);
        }

        public static bool Wants(Character creature)
        {
            // Always false until Register has succeeded, because _prefab stays null until then.
            if (_prefab == null || creature == null || creature is Player || ZNetScene.instance == null) return false;
            string name = Utils.GetPrefabName(creature.gameObject);
            // BlobElite is refused here even though Judge would accept it as Ooze.
            if (string.Equals(name, "BlobElite", StringComparison.OrdinalIgnoreCase) || Decide(ZNetScene.instance.GetPrefab(name), out LimpShape _) != null) return false;
            int hash = name.GetStableHashCode();
            // Worked out once per prefab name from the first creature seen and then reused.
            if (!GameGivesBody.TryGetValue(hash, out bool gameGives))
            {
                gameGives = false;
                foreach (EffectList.EffectData effect in creature.m_deathEffects.m_effectPrefabs)
                {
                    if (effect != null && effect.m_enabled && effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null) gameGives = true;
                }
                GameGivesBody[hash] = gameGives;
            }
            return !gameGives;
        }

        /// <summary>
        /// Spawn writes the two ZDO keys before calling Build so it can read them; if the build
        /// fails, the object is removed again. Start's own Build call then does nothing, because
        /// _built is already set.
        /// </summary>
        public static void Spawn(Character creature)
        {
            GameObject made = null;
            try
            {
                made = GameObject.Instantiate(_prefab, creature.transform.position, creature.transform.rotation);
                var znet = made.GetComponent<ZNetView>();
                var limp = made.GetComponent<LimpBody>();
                if (znet == null || !znet.IsValid() || limp == null) { Forget(made); return; }
                var zdo = znet.GetZDO();
                zdo.Set(OfKey, Utils.GetPrefabName(creature.gameObject).GetStableHashCode());
                var vis = creature.transform.Find("Visual");
                // World x scale of the live Visual, or the root's local x scale when there is no
                // Visual.
                zdo.Set(ScaleKey, vis != null ? vis.lossyScale.x : creature.transform.localScale.x);
                limp.Build();
                if (!limp._built) { Forget(made); return; }
                Setup(made.GetComponent<Ragdoll>(), creature, zdo, limp.Ooze);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Marks] a body could not be made for {Utils.GetPrefabName(creature.gameObject)}, it dies the game's way: {ex.Message}");
                // After a failure, the object is only removed when its ZDO holds no drops yet, so
                // a body that already carries loot stays.
                if (made != null && made.GetComponent<ZNetView>() != null && made.GetComponent<ZNetView>().GetZDO() != null && made.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops) == 0) Forget(made);
            }
        }

        /// <summary>
        /// The start velocity is the larger of the creature's velocity and half its push force. For
        /// example, a speed of 2 and a push force of 6 give 3 &gt; 2, so pushForce × 0.5 is used.
        /// Oozes start at rest.
        /// </summary>
        private static void Setup(Ragdoll ragdoll, Character creature, ZDO zdo, bool ooze)
        {
            var drop = creature.GetComponent<CharacterDrop>();
            var body = creature.GetComponent<Rigidbody>();
            var push = body != null ? body.linearVelocity : Vector3.zero;
            var pushForce = PushForce != null ? (Vector3)PushForce.GetValue(creature) : Vector3.zero;
            if (pushForce.magnitude * 0.5f > push.magnitude) push = pushForce * 0.5f;
            var creatureView = creature.GetComponent<ZNetView>();
            bool cheated = creatureView != null && BodyStore.Cheated(creatureView.GetZDO());
            bool setupRan = false;
            try
            {
                ragdoll.Setup(ooze ? Vector3.zero : push, 0f, 0f, 0f, drop, creature.GetLevel(), cheated);
                setupRan = true;
            }
            finally
            {
                // Runs even if ragdoll.Setup throws: once the ragdoll owns the drops, the
                // creature's own drops are turned off.
                if (drop != null && (setupRan || zdo.GetInt(ZDOVars.s_drops) > 0)) drop.SetDropsEnabled(false);
            }
        }

        private static void Forget(GameObject made)
        {
            if (made == null) return;
            // A valid networked object is destroyed through ZNetScene so every peer loses it;
            // anything else is destroyed locally.
            if (ZNetScene.instance != null && made.GetComponent<ZNetView>() != null && made.GetComponent<ZNetView>().IsValid()) ZNetScene.instance.Destroy(made);
            else UnityEngine.Object.Destroy(made);
        }

        /// <summary>
        /// Builds on every copy created from the network; it does nothing if Spawn already built
        /// it.
        /// </summary>
        private void Start()
        {
            Build();
        }

        /// <summary>
        /// Refused for spirit and ooze bodies, for bodies not yet built, and for bodies already
        /// stiff. The old Visual is unparented first so that Build's Find("Visual") returns the new
        /// model. If the rebuild fails, the flags and the old Visual are put back.
        /// </summary>
        internal bool Stiffen()
        {
            if (_stiff || !_built || _ecto) return false;
            var oldVisual = transform.Find("Visual");
            var oldParts = _modelParts;
            if (oldVisual != null)
            {
                oldVisual.gameObject.SetActive(false);
                oldVisual.SetParent(null, true);
            }
            _stiff = true;
            // Build returns at once while _built is true, so it has to be cleared first.
            _built = false;
            Build();
            if (!_built)
            {
                _stiff = false;
                _built = true;
                if (oldVisual != null)
                {
                    oldVisual.SetParent(transform, true);
                    oldVisual.gameObject.SetActive(true);
                }
                return false;
            }
            if (oldVisual != null)
            {
                // Moves objects that were attached to the old model onto the new one before the
                // old model is destroyed.
                Rehang(oldVisual, transform.Find("Visual"), oldParts);
                UnityEngine.Object.Destroy(oldVisual.gameObject);
            }
            Jotunn.Logger.LogInfo($"[Marks] a {_creature} body flew apart; it is made again as one stiff part");
            return true;
        }

        /// <summary>
        /// A stray is a transform outside the recorded model whose parent is a model part; grab
        /// handles are skipped. Strays keep their world pose when they are moved onto the new
        /// Visual root.
        /// </summary>
        private static void Rehang(Transform old, Transform made, HashSet<Transform> modelParts)
        {
            if (made == null || modelParts == null) return;
            var strays = new List<Transform>();
            foreach (var part in old.GetComponentsInChildren<Transform>(true))
            {
                if (!modelParts.Contains(part) && part.parent != null && modelParts.Contains(part.parent) && !part.name.StartsWith("vwc_body_grab", StringComparison.Ordinal)) strays.Add(part);
            }
            foreach (var stray in strays) stray.SetParent(made, true);
        }

        internal bool Ecto => _ecto;

        internal bool Ooze => _ooze;

        internal bool Stiff => _stiff;

        /// <summary>
        /// Does nothing if already built, or while the network view or scene is not ready.
        /// </summary>
        internal void Build()
        {
            if (_built) return;
            var znet = GetComponent<ZNetView>();
            var ragdoll = GetComponent<Ragdoll>();
            if (znet == null || !znet.IsValid() || ragdoll == null || ZNetScene.instance == null) return;
            var zdo = znet.GetZDO();
            var creatureDef = ZNetScene.instance.GetPrefab(zdo.GetInt(OfKey, 0));
            var visual = creatureDef != null ? creatureDef.transform.Find("Visual") : null;
            // Refuses an unknown hash, a creature that Decide now refuses, or a missing Visual for
            // any shape other than Ecto and Ooze.
            if (creatureDef == null || Decide(creatureDef, out LimpShape pict) != null || (visual == null && pict != LimpShape.Ecto && pict != LimpShape.Ooze)) { Jotunn.Logger.LogWarning("[Marks] a body names a creature this game does not have; it stays without a look"); return; }
            try
            {
                _creature = creatureDef.name;
                long t1 = Stopwatch.GetTimestamp();
                if (pict == LimpShape.Ecto || pict == LimpShape.Ooze)
                {
                    _ecto = true;
                    _ooze = pict == LimpShape.Ooze;
                    // The scale is clamped to at least 0.05, and the ZDO id's hash is passed as
                    // the last argument.
                    LimpRig.BuildEcto(creatureDef, transform, Mathf.Max(0.05f, zdo.GetFloat(ScaleKey, 1f)), Ooze, zdo.m_uid.GetHashCode());
                }
                else LimpRig.Build(visual, transform, _stiff ? LimpShape.Stiff : pict, Mathf.Max(0.05f, zdo.GetFloat(ScaleKey, visual.localScale.x)));
                LastBuildMs = (float)((Stopwatch.GetTimestamp() - t1) * 1000.0 / Stopwatch.Frequency);
                var ourVisual = transform.Find("Visual");
                // Left null when no Visual was made, and Rehang then does nothing.
                _modelParts = ourVisual != null ? new HashSet<Transform>(ourVisual.GetComponentsInChildren<Transform>(true)) : null;
                var parts = GetComponentsInChildren<Rigidbody>();
                // Hands the freshly built rigidbodies to the Ragdoll in place of its own list.
                RagdollBodies.SetValue(ragdoll, parts);
                ragdoll.m_float = Floats.Contains(creatureDef.name);
                var push = zdo.GetVec3(ZDOVars.s_initVel, Vector3.zero);
                if (!Ooze && push != Vector3.zero)
                {
                    // The upward part is capped at 4 and each part gets a random 0–1 share. For
                    // example, (2, 10, 0) becomes (2, 4, 0), and a draw of 0.5 gives (1, 2, 0).
                    push.y = Mathf.Min(push.y, 4f);
                    foreach (var part in parts) part.linearVelocity = push * UnityEngine.Random.value;
                }
                var kept = GetComponent<KeptBody>();
                if (kept != null) kept.Refresh();
                var go = GetComponentInChildren<BodyGrab>();
                if (go != null) go.Fit();
                // Set last, so an exception leaves the body unbuilt and Spawn or Stiffen treat it
                // as a failure.
                _built = true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Marks] the body of a {creatureDef.name} could not be built: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copies the child list first, so callers such as Register can destroy children while they
    /// loop over them.
    /// </summary>
    internal static class TransformChildren { public static List<Transform> Children(this Transform parent) { var kids = new List<Transform>(parent.childCount); for (int i = 0; i < parent.childCount; i++) kids.Add(parent.GetChild(i)); return kids; } }
}
