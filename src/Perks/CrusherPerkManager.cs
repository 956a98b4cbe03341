// The Crusher's perks: list, level check, Thundering Blows scaling and the Earthshaker stagger watch.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class CrusherPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Bonebreaker", "+8% blunt damage with clubs, maces, and two-handed hammers."),
        new PerkInfo(20, "Colossus", "Blunt weapons weigh 50% less and impose no movement speed penalties."),
        new PerkInfo(30, "Cold Snap", "Hits release a shockwave for 10% (one-handed) or 50% (two-handed) damage within 3 m."),
        new PerkInfo(40, "Cold Steel", "Club hits add a Frost stack; other frost hits (the ice staff) add half a stack. Each Frost stack slows the target by 4%. 5 stacks freeze it for 3s (bosses 1s, once per 10s); the next blunt hit shatters it for +100% damage. The slow lingers 2.5s after the ice breaks."),
        new PerkInfo(50, "Earthshaker", "+15% blunt damage, and attack speed x1.1 for 5s."),
    };

    // How long after a blunt hit the target's stagger still counts as that hit's.
    private const float WatchSeconds = 0.5f;

    private sealed class Watch
    {
        public Player Player;
        public float Until;
    }

    private static readonly Dictionary<Character, Watch> Watched = new Dictionary<Character, Watch>();
    private static string _lastProc = "none";

    // The targets a leaving player was watching are let go.
    internal static void Forget(Player player)
    {
        foreach (Character target in new List<Character>(Watched.Keys))
            if (Watched[target].Player == player)
                Watched.Remove(target);
    }

    public static bool HasCrusherPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Crusher, level);
    }

    /// <summary>
    /// Hit damage as Thundering Blows would scale it. No perk of the list, no setting and no
    /// code seats SE_ThunderingBlows (only its icon is left, PerkIcons), so the scaling is the
    /// identity.
    /// </summary>
    public static float ThunderingBlowsRawDamage(Player player, float raw)
    {
        return raw;
    }

    /// <summary>A blunt hit marks its target; if it staggers right after, Earthshaker fires.</summary>
    public static void WatchForStagger(Player player, Character target)
    {
        if (player == null || target == null)
            return;
        Watched[target] = new Watch { Player = player, Until = Time.time + WatchSeconds };
    }

    public static bool IsEarthshakerActive(Player player)
    {
        return PerkStatus.Has(player, "SE_Earthshaker");
    }

    public static string EarthshakerDebug()
    {
        Player player = Player.m_localPlayer;
        return "watched=" + Watched.Count + " last=" + _lastProc + " active=" + IsEarthshakerActive(player);
    }

    // A watched target staggered: the watcher gets the Earthshaker speed buff.
    private static void OnStagger(Character target)
    {
        if (target == null || !Watched.TryGetValue(target, out Watch watch))
            return;
        Watched.Remove(target);
        if (watch.Player == null || Time.time > watch.Until)
            return;
        SE_Stats se = PerkStatus.Seat(watch.Player, "SE_Earthshaker", "Earthshaker", PerkConfig.Float("EARTHSHAKER_DURATION", 5f));
        if (se != null)
            se.m_tooltip = string.Format("+{0}% attack speed with blunt weapons", ((PerkConfig.Float("EARTHSHAKER_ATTACK_SPEED", 1.1f) - 1f) * 100f).ToString("0.#"));
        CrusherFx.Earthshaker(target);
        _lastProc = target.m_name + " at " + Time.time.ToString("0.0");
    }

    // A player's hit on a creature (the wave's own splash hits excepted): a blunt club hit marks the
    // target for Earthshaker before the game staggers it, then sends the Cold Snap wave and adds a
    // Cold Steel stack; any other frost hit adds half a stack.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class HitPatch
    {
        private static Player Striker(Character victim, HitData hit)
        {
            Player player = hit != null ? hit.GetAttacker() as Player : null;
            return player == null || victim == null || victim is Player || ColdSnapPerk.IsSplash(hit) ? null : player;
        }

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            Player player = Striker(__instance, hit);
            if (player != null && hit.m_skill == Skills.SkillType.Clubs && hit.m_damage.m_blunt > 0f && HasCrusherPerk(player, 50))
                WatchForStagger(player, __instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            Player player = Striker(__instance, hit);
            if (player == null)
                return;
            if (hit.m_skill == Skills.SkillType.Clubs)
            {
                ColdSnapPerk.OnHit(player, __instance, hit, ClassCombatManager.GetHitWeapon(player, hit), SecondaryAttack.Was(player));
                if (hit.m_damage.m_blunt > 0f && HasCrusherPerk(player, 40))
                {
                    ColdSteelFreeze.OnBluntHit(__instance);
                    CrusherFx.ColdSteelHit(hit.m_point);
                }
            }
            else if (hit.m_damage.m_frost > 0f && HasCrusherPerk(player, 40))
            {
                ColdSteelFreeze.OnFrostHit(__instance);
            }
        }
    }

    // A player who leaves takes their Cold Snap wave timer along.
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class LeavePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            ColdSnapPerk.Forget(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
    private static class StaggerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            OnStagger(__instance);
        }
    }
}
