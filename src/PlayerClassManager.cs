using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Every known player's class data by player id, the activation rules, and the class RPCs sent from
/// here (received in ClassSync.cs).
/// </summary>
public static class PlayerClassManager
{
    // ZRoutedRpc target for every peer, this one included.
    private const long Everybody = 0L;

    private static readonly Dictionary<long, PlayerClassData> Players = new Dictionary<long, PlayerClassData>();

    /// <summary>The player's class data, created empty on first use.</summary>
    public static PlayerClassData GetPlayerData(Player player)
    {
        if (player == null)
            return null;
        return GetOrCreate(player.GetPlayerID());
    }

    private static PlayerClassData GetOrCreate(long playerId)
    {
        if (!Players.TryGetValue(playerId, out PlayerClassData data))
        {
            data = new PlayerClassData();
            Players[playerId] = data;
        }
        return data;
    }

    public static void SetPlayerDataDirectly(long playerId, PlayerClassData data)
    {
        if (data != null)
            Players[playerId] = data;
    }

    public static bool HasProgressFor(long playerId)
    {
        return Players.TryGetValue(playerId, out PlayerClassData data) && data.HasAnyProgress();
    }

    /// <summary>
    /// Takes another player's active classes as announced. The local player's own choice is held
    /// here, so an announcement about it (an echo or an older roster) does not replace it.
    /// </summary>
    public static void SetActiveClassesDirectly(long playerId, List<string> classes)
    {
        if (playerId == 0L || classes == null)
            return;
        Player local = Player.m_localPlayer;
        if (local != null && local.GetPlayerID() == playerId && Players.ContainsKey(playerId))
            return;
        GetOrCreate(playerId).activeClasses = classes
            .Select(PlayerClassHelper.Canonical)
            .Where(name => name != null)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Makes a class active. Until a class reaches level 50 one class may be active; after that up
    /// to the configured number. With one slot allowed by the setting, a new class replaces the
    /// active one (Swapped); with a further slot not yet earned the answer is NotUnlocked; with
    /// every earned slot taken it is AtLimit.
    /// </summary>
    public static ClassActivationResult ActivateClass(Player player, string className)
    {
        string name = PlayerClassHelper.Canonical(className);
        if (player == null || name == null)
            return ClassActivationResult.Error;
        PlayerClassData data = GetPlayerData(player);
        if (data.IsClassActive(name))
            return ClassActivationResult.Activated;

        int max = data.GetMaxActiveClasses();
        int limit = data.CanSelectSecondClass() ? max : 1;
        ClassActivationResult result = ClassActivationResult.Activated;
        if (data.activeClasses.Count >= limit)
        {
            if (max > 1)
                return limit == 1 ? ClassActivationResult.NotUnlocked : ClassActivationResult.AtLimit;
            data.activeClasses.Clear();
            result = ClassActivationResult.Swapped;
        }
        data.activeClasses.Add(name);
        BroadcastMyActiveClasses(player.GetPlayerID(), data.activeClasses);
        return result;
    }

    /// <summary>Makes a class inactive; false when it was not active.</summary>
    public static bool DeactivateClass(Player player, string className)
    {
        if (player == null)
            return false;
        PlayerClassData data = GetPlayerData(player);
        string name = PlayerClassHelper.Canonical(className) ?? className;
        int removed = data.activeClasses.RemoveAll(active => (PlayerClassHelper.Canonical(active) ?? active) == name);
        if (removed == 0)
            return false;
        BroadcastMyActiveClasses(player.GetPlayerID(), data.activeClasses);
        return true;
    }

    /// <summary>Announces one player's active classes to every peer (RPC CO_SetActiveClasses).</summary>
    public static void BroadcastMyActiveClasses(long playerId, List<string> classes)
    {
        if (ZRoutedRpc.instance == null || playerId == 0L)
            return;
        string csv = classes != null ? string.Join(",", classes) : string.Empty;
        ZRoutedRpc.instance.InvokeRoutedRPC(Everybody, "CO_SetActiveClasses", playerId, csv);
    }

    /// <summary>Server: announces the active classes of every player it knows.</summary>
    public static void BroadcastFullRoster()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        foreach (var entry in Players.ToList())
            BroadcastMyActiveClasses(entry.Key, entry.Value.activeClasses);
    }

    /// <summary>Sends class XP to every peer; the target player's own machine grants it (RPC CO_AwardClassXP).</summary>
    public static void BroadcastClassXPAward(long playerId, string className, float xp)
    {
        if (ZRoutedRpc.instance == null)
            return;
        ZRoutedRpc.instance.InvokeRoutedRPC(Everybody, "CO_AwardClassXP", playerId, className, xp);
    }

    /// <summary>
    /// Puts data saved under an earlier XP curve onto the current one. Earned levels are kept: a
    /// level whose XP falls short of the curve gets the XP the curve asks for it, XP that the curve
    /// now rates higher raises the level, and levels past the max level come down to it.
    /// </summary>
    public static void MigrateXPCurveIfNeeded(PlayerClassData data, string playerName)
    {
        if (data == null)
            return;
        int maxLevel = XPConfigManager.GetMaxLevel();
        int changed = 0;
        foreach (string name in data.classLevels.Keys.ToList())
        {
            int stored = data.classLevels[name];
            data.classXP.TryGetValue(name, out float xp);
            int level = Math.Min(maxLevel, Math.Max(stored, XPCurveHelper.GetLevelFromXP(xp)));
            float needed = XPCurveHelper.GetTotalXPForLevel(level);
            if (level == stored && xp >= needed)
                continue;
            data.classLevels[name] = level;
            data.classXP[name] = Math.Max(xp, needed);
            changed++;
        }
        if (changed > 0)
            Debug.LogWarning($"[ValheimWeaponClasses] Moved {changed} class(es) of {playerName} onto the current XP curve");
    }
}
