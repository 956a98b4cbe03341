using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;
using Object = UnityEngine.Object;

namespace ValheimClassObelisk.Marks;

/// a creature's own ragdoll is kept instead of clearing away, and what was lodged in the creature
/// is handed over to it; a creature that is to leave a limp body has it spawned at its death
[HarmonyPatch]
internal static class BodyHooks
{
    private const float LookEvery = 1f;
    /// how far behind every player a body must be before it is removed
    internal const float LeftBehind = 70f;

    /// <summary>
    /// Game time of the next rules pass, so the work in the update hook runs at most once every
    /// LookEvery seconds.
    /// </summary>
    private static float _nextLook;
    private static List<float> Distances { get; } = new();
    /// <summary>
    /// The innermost death in progress. Each Death keeps the one it interrupted in Outer, and the
    /// finalizer restores it, so a death inside another's OnDeath unwinds in order.
    /// </summary>
    private static Death _dying;

    [HarmonyPatch(typeof(Ragdoll), "Awake")]
    [HarmonyPostfix]
    private static void Ragdoll_Awake_Postfix(Ragdoll __instance)
    {
        try
        {
            if (MarksConfig.BodiesKept <= 0) return;
            // Player ragdolls are never kept.
            if (Utils.GetPrefabName(__instance.gameObject).StartsWith("Player", StringComparison.OrdinalIgnoreCase)) return;
            var body = KeptBody.Adopt(__instance);
            if (body != null) BodyGrab.Add(body);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] a body could not be kept, the game removes it as usual: " + e.Message);
        }
    }

    /// what a death takes off the creature before it goes, kept until the ragdoll or the finalizer takes it
    internal sealed class Death
    {
        public Character Creature;
        public List<LodgedRecord> Carried;
        public Dictionary<string, int> Arrows;
        public Vector3 At;
        public Death Outer;
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Character_OnDeath_Prefix(Character __instance, out Death __state)
    {
        // The death is pushed before the try, so the finalizer always has it to pop, even when
        // taking things off fails.
        __state = new Death { Creature = __instance, Outer = _dying };
        _dying = __state;
        try
        {
            // Arrows are taken before the BodiesKept check. With no bodies kept they still come
            // off, and the finalizer puts them on the ground.
            TakeArrows(__instance, __state);
            if (MarksConfig.BodiesKept <= 0 || __instance == null || __instance is Player) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // each weapon a creature carried is taken up now, so the weapon is not removed with the
            // creature; the matching ragdoll is given the records at Ragdoll_Setup
            if (LodgedStore.Revision(view.GetZDO()) != 0)
            {
                __state.At = __instance.GetCenterPoint();
                __state.Carried = LodgedStore.TakeAll(view.GetZDO());
            }
            // a body that is to be kept limp is spawned now, while the creature still stands
            if (LimpBody.Wants(__instance)) LimpBody.Spawn(__instance);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] a dying creature's lodged weapons could not be taken up: " + e.Message);
        }
    }

    /// takes the arrows off a dying creature the local peer owns, noting where it died
    private static void TakeArrows(Character creature, Death death)
    {
        var view = creature != null && !(creature is Player) ? creature.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid() || !view.IsOwner() || !ArrowStore.Holds(view.GetZDO())) return;
        death.At = creature.GetCenterPoint();
        death.Arrows = ArrowStore.TakeAll(view.GetZDO());
    }

    /// whatever no ragdoll took over - arrows and lodged weapons - is put on the ground where the creature died
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyFinalizer]
    private static void Character_OnDeath_Finalizer(Death __state)
    {
        // Harmony runs finalizers even when OnDeath throws, so whatever no ragdoll took is still
        // dropped.
        if (__state == null) return;
        _dying = __state.Outer;
        var arrows = __state.Arrows;
        // Ragdoll_Setup nulls the fields it took over, so anything still set here belongs on the
        // ground. Clearing first means nothing is dropped twice.
        __state.Arrows = null;
        if (arrows != null)
        {
            try { ArrowStore.ToGround(arrows, __state.At); }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a dying creature's arrows could not be put on the ground: " + e.Message);
            }
        }
        var carried = __state.Carried;
        __state.Carried = null;
        if (carried == null) return;
        foreach (var record in carried)
        {
            try { LodgedStore.ToGround(record.Item, __state.At); }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a lodged weapon could not be put on the ground at its creature's death: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Start")]
    [HarmonyPostfix]
    private static void Character_Start_Postfix(Character __instance) => PrepareBody(__instance);

    [HarmonyPatch(typeof(Humanoid), "Start")]
    [HarmonyPostfix]
    private static void Humanoid_Start_Postfix(Humanoid __instance) => PrepareBody(__instance);

    /// a creature with a death animation is readied for a limp body when bodies are kept
    private static void PrepareBody(Character creature)
    {
        if (creature == null || !creature.m_deathAnimation || creature is Player) return;
        if (MarksConfig.BodiesKept <= 0) return;
        try { LimpBody.Prepare(creature); }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] a body could not be readied for " + creature.name + ": " + e.Message);
        }
    }

    /// the kept ragdoll of the creature now dying is given its name, its lodged weapons and its arrows
    [HarmonyPatch(typeof(Ragdoll), "Setup")]
    [HarmonyPostfix]
    private static void Ragdoll_Setup_Postfix(Ragdoll __instance)
    {
        try
        {
            var kept = __instance.GetComponent<KeptBody>();
            var dying = _dying;
            // Only the peer that owns the body writes to its ZDO.
            if (kept == null || dying == null || dying.Creature == null || !kept.Owned) return;
            kept.Zdo.Set(BodyGrab.NameHash, dying.Creature.m_name);
            // the weapons lodged in the creature are rebased onto the body and stored with it
            if (dying.Carried != null)
            {
                var carried = dying.Carried;
                // Records are moved into the body's frame before they are stored. Carried is
                // cleared before the store, so the finalizer never drops weapons the body now
                // holds.
                BodyMarks.RebaseRecords(dying.Creature, kept, carried);
                dying.Carried = null;
                LodgedStore.PutAll(kept.Zdo, carried);
            }
            // the arrows in the creature belong to the body now
            if (dying.Arrows != null)
            {
                var arrows = dying.Arrows;
                dying.Arrows = null;
                ArrowStore.PutAll(kept.Zdo, arrows);
            }
            BodyMarks.Carry(dying.Creature, kept);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] a body could not take over from its creature: " + e.Message);
        }
    }

    [HarmonyPatch(typeof(Game), "Update")]
    [HarmonyPostfix]
    private static void Game_Update_Postfix()
    {
        if (Time.time < _nextLook) return;
        _nextLook = Time.time + LookEvery;
        try { BloodKeep.Tick(); }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] kept blood could not be looked after this second: " + e.Message);
        }
        // Each step has its own try, so a failure in blood does not skip the body rules.
        try { Rules(); }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] the rules for kept bodies failed this second: " + e.Message);
        }
    }

    /// kept blood is cleared, and on a server saving the world every kept body is removed first
    [HarmonyPatch(typeof(Game), "Shutdown")]
    [HarmonyPrefix]
    private static void Game_Shutdown_Prefix(Game __instance, bool saveWorld)
    {
        BloodKeep.Clear();
        try
        {
            // Bodies are cleared only on a server that is saving and not already shutting down.
            if (!saveWorld || __instance.IsShuttingDown() || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The loop runs over a copy, so removing bodies can change KeptBody.All without
            // breaking it.
            foreach (var body in new List<KeptBody>(KeptBody.All))
            {
                try { if (body != null) body.Remove(true); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[Marks] a body could not be cleared before the world was saved: " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] bodies could not be cleared before the world was saved; they are saved with their loot: " + e.Message);
        }
    }

    /// a ragdoll that is not kept and goes away drops what was lodged in it on the ground
    [HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
    [HarmonyPrefix]
    private static void Ragdoll_DestroyNow_Prefix(Ragdoll __instance)
    {
        try
        {
            if (__instance == null) return;
            // a body that goes would take what is lodged in it with it, so the weapons and arrows
            // are put on the ground at the body first
            if (__instance.GetComponent<KeptBody>() == null)
            {
                // Lodged weapons and arrows are checked separately, and each needs this peer to
                // own the ragdoll.
                var thrownZdo = __instance.GetComponent<ZNetView>();
                if (thrownZdo != null && thrownZdo.IsValid() && thrownZdo.IsOwner()
                    && LodgedStore.Revision(thrownZdo.GetZDO()) != 0)
                {
                    LodgedStore.DropAll(thrownZdo.GetZDO(), __instance.GetAverageBodyPosition());
                }
                var hostView = __instance.GetComponent<ZNetView>();
                if (hostView != null && hostView.IsValid() && hostView.IsOwner() && ArrowStore.Holds(hostView.GetZDO()))
                    ArrowStore.ToGround(ArrowStore.TakeAll(hostView.GetZDO()), __instance.GetAverageBodyPosition());
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Marks] the weapons in a body could not be put on the ground as it went: " + e.Message);
        }
    }

    /// whether another player is within reach of a point - the loaded players first, then the
    /// character ZDOs of the player list
    public static bool OtherPlayerNear(Vector3 point)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != Player.m_localPlayer && Away(p.transform.position, point) < LeftBehind) return true;
        if (ZNet.instance != null && ZDOMan.instance != null)
        {
            var mine = ZNet.instance.LocalPlayerCharacterID;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var who = info.m_characterID;
                if (who.IsNone() || info.m_characterID == mine) continue;
                var player = ZDOMan.instance.GetZDO(info.m_characterID);
                if (player != null && player.IsValid() && Away(player.GetPosition(), point) < LeftBehind) return true;
            }
        }
        return false;
    }

    /// the distance between two points; when only one of them is in an interior, the height
    /// difference is left out
    internal static float Away(Vector3 from, Vector3 to)
    {
        if (Character.InInterior(from) != Character.InInterior(to)) from.y = to.y;
        return Vector3.Distance(from, to);
    }

    private static void Rules()
    {
        var bodies = KeptBody.All;
        if (bodies.Count == 0 || Game.instance == null || Game.instance.IsShuttingDown()) return;
        var owned = new List<KeptBody>(bodies);
        var born = new List<double>(owned.Count);
        foreach (var b in owned) born.Add(b.Born);
        // Overflow returns the indexes of the bodies over the limit. Their slots are nulled so the
        // distance pass below skips them.
        foreach (var i in BodyRules.Overflow(born, MarksConfig.BodiesKept))
        {
            owned[i].Remove(false);
            owned[i] = null;
        }

        var players = Player.GetAllPlayers();
        bool hosted = ZNet.instance != null;
        // Without a network there is no reference point, and only player distances count.
        Vector3 reference = hosted ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        foreach (var body in owned)
        {
            // Only the owner removes a body for being left behind.
            if (body == null || !body.Owned) continue;
            Distances.Clear();
            if (hosted) Distances.Add(Away(reference, body.Centre));
            foreach (var p in players)
                if (p != null) Distances.Add(Away(p.transform.position, body.Centre));
            // The body stays unless BodyRules.LeftBehind holds for every distance gathered and no
            // other player is within reach.
            if (!BodyRules.LeftBehind(Distances, LeftBehind) || OtherPlayerNear(body.Centre)) continue;
            // A body at the edge of the active area stays until a 70 m reach each way from it lies
            // inside that area.
            if (hosted && !WholeReachLoaded(body.Centre, reference)) continue;
            body.Remove(false);
        }
    }

    /// whether the four points a reach away from the centre all lie in the active area around the reference
    private static bool WholeReachLoaded(Vector3 centre, Vector3 reference) =>
        ZNetScene.InActiveArea(centre + Vector3.right * LeftBehind, reference)
        && ZNetScene.InActiveArea(centre - Vector3.right * LeftBehind, reference)
        && ZNetScene.InActiveArea(centre + Vector3.forward * LeftBehind, reference)
        && ZNetScene.InActiveArea(centre - Vector3.forward * LeftBehind, reference);
}
