// The Sword Master's perks: list, level check, and the Dancing Steel parry window.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class SwordMasterPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Blade Training", "+7% sword damage."),
        new PerkInfo(20, "Duelist's Balance", "Sword stamina costs are reduced by 10%, and swords impose no movement speed penalties."),
        new PerkInfo(30, "Riposte Training", "Parry, then strike within 2s. One-handed sword: your next hit (any attack) deals +30% damage. Two-handed sword: only your next special attack (middle mouse) counts, for +50% damage and +25% stagger."),
        new PerkInfo(40, "Searing Edge", "Hits add 12% fire damage."),
        new PerkInfo(50, "Dancing Steel", "+15% sword attack speed, and parrying adds +10% sword damage for 5s."),
    };

    // When each player's Dancing Steel parry bonus runs out (Time.time).
    private static readonly Dictionary<Character, float> DancingUntil = new Dictionary<Character, float>();

    public static bool HasSwordMasterPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.SwordMaster, level);
    }

    /// <summary>A parry opens the Dancing Steel damage window (the parry hook calls this).</summary>
    public static void StartDancingSteel(Player player)
    {
        if (player == null)
            return;
        DancingUntil[player] = Time.time + PerkConfig.Float("DANCING_STEEL_PARRY_DURATION", 5f);
        SwordFx.DancingSteel(player);
    }

    /// <summary>True while the post-parry sword damage bonus is open.</summary>
    public static bool IsDancingSteelActive(Player player)
    {
        return player != null && DancingUntil.TryGetValue(player, out float until) && Time.time < until;
    }
}
