// The Assassin's perks: list, level check, and the Assassination speed buff.
using System.Collections.Generic;
using ValheimClassObelisk;

public static class AssassinPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Cutthroat", "+7% knife damage."),
        new PerkInfo(20, "Silent Hands", "Knife attacks and sneaking cost 15% less stamina, and you move 30% faster while crouched (still slower than walking)."),
        new PerkInfo(30, "Assassination", "+50% damage on unaware targets, then attack speed x1.2 for 5s. Shadow Veil: dodging turns you invisible for 2.5s (any weapon, 20s cooldown); enemies lose track of you and your first melee hit is a sneak attack at half the weapon's bonus."),
        new PerkInfo(40, "Venom Coating", "Poisons on hit with up to 1 poison stack(s)."),
        new PerkInfo(50, "Twist the Knife", "+15% damage against poisoned targets and 10% less incoming damage."),
    };

    public static bool HasAssassinPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Assassin, level);
    }

    /// <summary>The speed buff a stealth kill leaves (SE_AssassinationSpeed).</summary>
    public static bool IsAssassinationSpeedActive(Player player)
    {
        return PerkStatus.Has(player, "SE_AssassinationSpeed");
    }
}
