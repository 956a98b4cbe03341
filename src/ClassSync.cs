using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The postfix runs after every ZRoutedRpc built with the bool constructor, before any route on it
/// can be called.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
public static class ClassSyncRpc
{
    // Player ID that PendingRespawnXp belongs to; 0 means nothing is pending.
    private static long _pendingPlayerId;

    [HarmonyPostfix]
    public static void Constructor_Postfix()
    {
        // A new routed RPC instance means a new connection: drop any
        // pending respawn XP and register the routes again.
        PendingRespawnXp.Clear();
        _pendingPlayerId = 0L;

        // One guarded step per subsystem, so one failing registration
        // doesn't prevent the others.
        void Guarded(string what, Action register)
        {
            // Exceptions are logged and swallowed so the remaining registrations still run.
            try { register(); }
            catch (Exception regEx) { Debug.LogWarning($"[ValheimWeaponClasses] RPC registration failed ({what}): {regEx.Message}"); }
        }

        Guarded("CO_SetActiveClasses", () =>
            ZRoutedRpc.instance.Register<long, string>("CO_SetActiveClasses",
                RPC_ReceiveActiveClasses));
        Guarded("CO_AwardClassXP", () =>
            ZRoutedRpc.instance.Register<long, string, float>("CO_AwardClassXP",
                RPC_ReceiveClassXPAward));
        Guarded("perk config sync", ValheimClassObelisk.PerkConfigSync.Register);
        Guarded("class effects", ValheimClassObelisk.Fx.FxNet.Register);
        Guarded("lodged weapons", ValheimClassObelisk.Marks.LodgedStore.Register);
        Guarded("lodged weapon hooks", ValheimClassObelisk.Marks.LodgedHooks.Listen);
        Guarded("bodies", ValheimClassObelisk.Marks.BodyStore.Register);
        Guarded("arrows", ValheimClassObelisk.Marks.ArrowStore.Register);
    }

    private static void RPC_ReceiveActiveClasses(
        long sender, long playerId, string activeClassesCsv)
    {
        // Without this check an empty CSV would give one empty class name, because Split on ""
        // returns [""].
        var classes = string.IsNullOrEmpty(activeClassesCsv)
            ? new List<string>()
            : activeClassesCsv.Split(',').ToList();
        PlayerClassManager.SetActiveClassesDirectly(playerId, classes);
    }

    // XP held per internal class name while the local player is dead or not spawned, summed per
    // class and paid on the next matching spawn.
    private static readonly Dictionary<string, float> PendingRespawnXp = new Dictionary<string, float>();

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class ApplyRespawnXp
    {
        private static void Postfix(Player __instance)
        {
            // Another player's spawn, or a spawn under a different ID, leaves the buffer
            // untouched.
            if (__instance != Player.m_localPlayer || _pendingPlayerId != __instance.GetPlayerID())
                return;
            foreach (var entry in PendingRespawnXp)
                GrantXp(__instance, entry.Key, entry.Value);
            // Cleared after paying so a later respawn can't grant the same XP again.
            PendingRespawnXp.Clear();
            _pendingPlayerId = 0L;
        }
    }

    private static void RPC_ReceiveClassXPAward(
        long sender, long targetPlayerId, string className, float xpAmount)
    {
        var parsedClass = PlayerClassHelper.ParseFromInternalName(className);
        // !(xpAmount > 0f) also rejects NaN, because comparisons with NaN are false.
        if (targetPlayerId == 0L || !parsedClass.HasValue || !(xpAmount > 0f) || float.IsInfinity(xpAmount))
            return;
        // Normalised to the internal name so buffered keys and the IsClassActive check always use
        // one spelling.
        className = PlayerClassHelper.GetInternalName(parsedClass.Value);

        var localPlayer = Player.m_localPlayer;
        if (localPlayer == null || localPlayer.IsDead() || localPlayer.GetPlayerID() == 0L)
        {
            // No live local player: hold the XP until the next spawn, but
            // only if the local profile is the target
            var localProfileId = Game.instance != null ? Game.instance.GetPlayerProfile()?.GetPlayerID() ?? 0L : 0L;
            // XP for another profile is dropped, not buffered.
            if (localProfileId != targetPlayerId) return;

            // The buffer holds one target at a time; a new target discards the previous target's
            // XP.
            if (_pendingPlayerId != targetPlayerId) PendingRespawnXp.Clear();
            _pendingPlayerId = targetPlayerId;
            // prev is 0 when the class has nothing buffered yet.
            PendingRespawnXp.TryGetValue(className, out var prev);
            var sum = prev + xpAmount;
            // If the sum overflows, the previous total stays.
            if (!float.IsInfinity(sum)) // never record Infinity
                PendingRespawnXp[className] = sum;
            return;
        }

        // Never grant XP meant for a different character
        if (localPlayer.GetPlayerID() != targetPlayerId) return;

        GrantXp(localPlayer, className, xpAmount);
    }

    private static void GrantXp(Player localPlayer, string className, float xpAmount)
    {
        var classData = PlayerClassManager.GetPlayerData(localPlayer);
        // XP for a class that isn't active is dropped, including buffered XP when the class was
        // changed before the respawn.
        if (classData == null || !classData.IsClassActive(className))
            return;
        int oldLevel = classData.GetClassLevel(className);
        // Read before adding XP so the dual-class message only shows on the transition.
        bool hadDualClass = classData.CanSelectSecondClass();

        classData.AddClassXP(className, xpAmount);
        int newLevel = classData.GetClassLevel(className);

        // F0 only rounds the displayed number; the full float was added.
        localPlayer.Message(MessageHud.MessageType.TopLeft,
            Loc.F("{0}: +{1} XP", Loc.T(className), xpAmount.ToString("F0")));

        if (newLevel > oldLevel)
        {
            localPlayer.Message(MessageHud.MessageType.Center,
                Loc.F("{0} Level Up! Level {1}", Loc.T(className), newLevel));
            // One message per multiple of 10 crossed: old 8, new 21 shows 10 and 20; old 10, new
            // 21 shows only 20.
            for (int level = (oldLevel / 10 + 1) * 10; level <= newLevel; level += 10)
            {
                localPlayer.Message(MessageHud.MessageType.Center,
                    Loc.F("New {0} Perk Unlocked! (Level {1})", Loc.T(className), level));
            }

            if (!hadDualClass && classData.CanSelectSecondClass() && classData.GetMaxActiveClasses() > 1)
            {
                localPlayer.Message(MessageHud.MessageType.Center,
                    "★ Dual Class Unlocked! ★\nVisit a Class Obelisk to activate a 2nd class.");
            }
        }
    }
}

/// <summary>
/// Kill credit stored on the creature's ZDO and paid out as class XP on death.
/// </summary>
public static class ClassXPManager
{
    /// <summary>
    /// ZDO string of entries "playerId:internalClass", each between ';' characters, such as
    /// ";1:A;2:B;".
    /// </summary>
    private const string CreditKey = "VWC_ClassKillCredit";
    /// <summary>
    /// Credits are not appended past this length, and AwardKillBonusXP rejects any longer string.
    /// </summary>
    private const int MaxCreditLength = 4096;

    /// <summary>Health multiplier used for creatures missing from the XP table (default 1.0).</summary>
    public static float KillBonusMultiplier = 1.0f;

    /// <summary>Named XP requirement helpers so callers don't bake in the tuning.</summary>
    internal static class XPRequirements
    {
        public static int GetTotalXPForLevel(int level)
            => level <= 0 ? 0 : (int)XPConfigManager.GetTotalXPForLevel(level);

        public static int GetDeltaXPForLevel(int level)
        {
            if (level <= 0) return 0;
            // Clamped to 0 so a non-increasing curve never gives a negative delta.
            int prev = level > 1 ? GetTotalXPForLevel(level - 1) : 0;
            int curr = GetTotalXPForLevel(level);
            return Math.Max(0, curr - prev);
        }

        /// <summary>Converts total XP into class level (inverse of cumulative XP curve).</summary>
        public static int GetLevelFromTotalXP(float totalXP)
        {
            int maxLevel = GetMaxLevel();
            int level = 0;
            // Stops at the first level not reached; below level 1's total, or for NaN, the result
            // is 0, and it never exceeds maxLevel.
            for (int n = 1; n <= maxLevel && totalXP >= GetTotalXPForLevel(n); n++) level = n;
            return level;
        }

        /// <returns>(intoLevel, span) - XP into current level and span to next level.</returns>
        public static (float intoLevel, float span) GetProgress(float totalXP, int currentLevel)
        {
            int maxLevel = GetMaxLevel();
            // At max level the next level is the current one, so the span falls back to 1.
            int nextLevel = Math.Min(currentLevel + 1, maxLevel);
            int currLevelTotal = currentLevel > 0 ? GetTotalXPForLevel(currentLevel) : 0;
            int nextLevelTotal = GetTotalXPForLevel(nextLevel);
            float intoLevel = Math.Max(0f, totalXP - currLevelTotal);
            // Never below 1, so dividing by the span can't divide by zero.
            float span = Math.Max(1f, nextLevelTotal - currLevelTotal);
            return (intoLevel, span);
        }

        public static int GetMaxLevel()
        {
            return XPConfigManager.GetMaxLevel();
        }
    }

    private static string GetPrefabName(Character character)
    {
        if (character == null) return null;
        string name = character.name;
        // Strips Unity's instance suffix: "Name(Clone)" gives "Name".
        int cloneIndex = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cloneIndex >= 0 ? name.Substring(0, cloneIndex) : name;
    }

    /// <summary>
    /// Records that a player damaged a creature with a given class.
    /// On creature death, every credited player/class pair is awarded XP.
    /// </summary>
    /// <param name="creature">The creature being damaged</param>
    /// <param name="attacker">The player doing damage</param>
    /// <param name="damage">Amount of damage</param>
    /// <param name="className">Class name the player is using</param>
    public static void TrackDamageToCreature(Character creature, Player attacker, float damage, string className)
    {
        // !(damage > 0f) also rejects NaN; pieces never get credit.
        if (creature == null || attacker == null || !(damage > 0f) ||
            creature.GetComponent<Piece>() != null)
        {
            return;
        }

        var parsedClass = PlayerClassHelper.ParseFromInternalName(className);
        if (!parsedClass.HasValue) return;

        var creatureView = creature.GetComponent<ZNetView>();
        // Only the owner writes credit, so the ZDO string has a single writer.
        if (creatureView == null || !creatureView.IsOwner()) return;
        var creatureZdo = creatureView.GetZDO();
        long playerId = attacker.GetPlayerID();
        if (creatureZdo == null || playerId == 0L) return;
        // The surrounding ';' make IndexOf match whole entries: ";12:A;" isn't found inside
        // ";112:A;". Invariant culture keeps the ID parseable by TryParse below.
        string credit = ";" + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + PlayerClassHelper.GetInternalName(parsedClass.Value) + ";";
        string existing = creatureZdo.GetString(CreditKey, "");
        if (string.IsNullOrEmpty(existing))
            creatureZdo.Set(CreditKey, credit);
        // Past the length cap, keep the credits already earned
        else if (existing.Length + credit.Length - 1 <= MaxCreditLength
            && existing.IndexOf(credit, StringComparison.Ordinal) < 0)
        {
            // existing already ends with ';', so the new entry's leading ';' is dropped; that is
            // the -1 in the length check.
            creatureZdo.Set(CreditKey, existing + credit.Substring(1));
        }
    }

    /// <summary>
    /// Clears the credit so a second call gets an empty string and a kill pays once; returns null
    /// off the owner.
    /// </summary>
    internal static string TakeKillCredit(Character creature)
    {
        var view = creature.GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return null;
        var zdo = view.GetZDO();
        if (zdo == null) return null;
        string credit = zdo.GetString(CreditKey, "");
        if (!string.IsNullOrEmpty(credit)) zdo.Set(CreditKey, string.Empty);
        return credit;
    }

    /// <summary>
    /// Called when a creature dies. Awards kill XP to every credited player.
    /// </summary>
    /// <param name="deadCreature">The creature that died</param>
    public static void AwardKillBonusXP(Character deadCreature)
    {
        if (deadCreature != null)
            AwardKillBonusXP(deadCreature, TakeKillCredit(deadCreature),
                deadCreature.GetMaxHealth());
    }

    /// <summary>
    /// Completes a kill from an already captured credit string and max health.
    /// </summary>
    internal static void AwardKillBonusXP(
        Character deadCreature, string credit, float maxHealth)
    {
        if (deadCreature == null || string.IsNullOrEmpty(credit)
            || credit.Length > MaxCreditLength
            || deadCreature.GetComponent<Piece>() != null) return;

        string prefabName = GetPrefabName(deadCreature);
        float baseXP = XPConfigManager.GetBaseXPForCreature(prefabName, out bool known);
        if (!known)
        {
            baseXP = maxHealth * KillBonusMultiplier;
            Jotunn.Logger.LogWarning(string.Format(
                "[XP] '{0}' isn't in the creature XP table - falling back to health-based XP ({1:F0}).",
                prefabName, baseXP));
        }
        // Starred creatures scale the reward by their star count
        float finalXP = baseXP * XPConfigManager.GetStarMultiplier(Mathf.Max(0, deadCreature.GetLevel() - 1));
        // Zero, negative, NaN or infinite rewards pay nobody.
        if (!(finalXP > 0f) || float.IsInfinity(finalXP)) return;

        foreach (string entry in credit.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = entry.IndexOf(':');
            // colon <= 0 skips entries with no colon or an empty ID.
            if (colon <= 0
                || !long.TryParse(entry.Substring(0, colon),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long playerId)
                || playerId == 0L)
                continue;
            string className = entry.Substring(colon + 1);
            // Only credit classes that still exist
            if (PlayerClassHelper.ParseFromInternalName(className).HasValue)
                PlayerClassManager.BroadcastClassXPAward(playerId, className, finalXP);
        }
    }

    public static void CleanupTracking()
    {
    }
}
