// The Archer's perks: list, level check and what a bow or crossbow hit starts.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class ArcherPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Practiced Aim", "+7% bow and crossbow damage."),
        new PerkInfo(20, "Magic Shot", "15% chance to not consume arrows or bolts."),
        new PerkInfo(30, "Arrow Slinger", "Bow hits: 25% faster draw for 6s. Crossbow hits: faster reload for 10s."),
        new PerkInfo(40, "Storm Fletching", "Hits Shock the target: it takes 12% more damage for 5s. Every 10th bow / 5th crossbow hit strikes for +200% weapon damage."),
        new PerkInfo(50, "Deadeye", "+15% bow damage, and a further +10% on hits past 25 m."),
    };

    public static bool HasArcherPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Archer, level);
    }

    /// <summary>
    /// A bow or crossbow hit: Arrow Slinger (bow) or Quick Crank (crossbow), Storm Fletching's shock
    /// and charge, and Deadeye's bonus on bow hits from past its range.
    /// </summary>
    internal static void OnHit(Player player, Character target, HitData hit)
    {
        bool crossbow = hit.m_skill == Skills.SkillType.Crossbows;
        if (!crossbow && hit.m_skill != Skills.SkillType.Bows)
            return;
        if (HasArcherPerk(player, 30))
            ArrowSlinger(player, crossbow);
        if (!crossbow && HasArcherPerk(player, 50)
            && Vector3.Distance(player.transform.position, hit.m_point) > PerkConfig.Float("DEADEYE_RANGE_THRESHOLD", 25f))
        {
            hit.m_damage.Modify(1f + PerkConfig.Float("DEADEYE_RANGE_BONUS", 0.1f));
            ArcherFx.Deadeye(hit.m_point);
        }
        if (HasArcherPerk(player, 40) && !(target is Player))
        {
            ShockedDebuff.AddStack(target, PerkConfig.Float("STORM_FLETCHING_LIGHTNING_PERCENT", 0.12f));
            ArcherFx.StormHit(hit.m_point);
            ArcherElectrified.TrackHit(ref hit, hit.GetTotalDamage());
        }
    }

    /// <summary>Seats (or refreshes) the faster draw or reload; the toast and effect come when it starts.</summary>
    private static void ArrowSlinger(Player player, bool crossbow)
    {
        string effect = crossbow ? "SE_QuickCrank" : "SE_ArrowSlinger";
        int percent = Mathf.RoundToInt(PerkConfig.Float("COMBAT_RHYTHM_REDUCTION", 0.25f) * 100f);
        float seconds = crossbow ? PerkConfig.Float("QUICK_CRANK_DURATION", 10f) : PerkConfig.Float("COMBAT_RHYTHM_DURATION", 6f);
        bool fresh = !PerkStatus.Has(player, effect);
        PerkStatus.Seat(player, effect, Loc.F(crossbow ? "Reload speed increased by {0}%" : "Draw speed increased by {0}%", percent), seconds);
        if (!fresh)
            return;
        player.Message(MessageHud.MessageType.TopLeft,
            Loc.F(crossbow ? "Quick Crank: {0}% faster reload for {1}s!" : "Arrow Slinger: {0}% faster draw for {1}s!", percent, seconds));
        ArcherFx.Slinger(player, crossbow);
    }
}
