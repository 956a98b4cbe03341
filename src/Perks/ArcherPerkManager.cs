// The Archer's perks: list and level check.
using System.Collections.Generic;
using ValheimClassObelisk;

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
}
