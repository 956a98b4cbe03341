// The Brawler's perks: list, level check and the Rage state.
using System.Collections.Generic;

namespace ValheimClassObelisk
{
    public static class BrawlerPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Bare-Knuckle Training", "+8% unarmed damage."),
            new PerkInfo(20, "Light on Your Feet", "Unarmed attacks and jumping while unarmed cost 10% less stamina."),
            new PerkInfo(30, "One-Two Combo", "Every third unarmed hit deals +50% damage and restores 5% stamina; the chain resets after 4s."),
            new PerkInfo(40, "Iron Fist", "Unarmed hits add 10% spirit damage."),
            new PerkInfo(50, "Rage", "After 10 landed unarmed hits, enter Rage: attack speed x1.2 and +10% unarmed damage for 10s, then 20s cooldown."),
        };

        public static bool HasBrawlerPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Brawler, level);
        }

        /// <summary>True while SE_Rage is on the player.</summary>
        public static bool IsRageActivePublic(Player player)
        {
            return PerkStatus.Has(player, "SE_Rage");
        }
    }
}
