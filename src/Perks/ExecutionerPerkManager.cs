// The Executioner's perks: list, level check, and the Rending Rhythm stacks.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class ExecutionerPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Chopper's Training", "+8% axe damage in combat and +15% axe damage to trees, logs and stumps."),
        new PerkInfo(20, "Woodsman's Carry", "Axes weigh 20% less and no longer slow you while equipped. Any wood you haul feels 25% lighter to a woodsman's muscles."),
        new PerkInfo(30, "Rending Rhythm", "Axe hits build up to 15 stacks: each stack grants +1.5% damage and +1.5% axe attack speed. Normal attacks add 1 stack, secondary attacks add 2. Stacks last 8s and every hit refreshes them."),
        new PerkInfo(40, "Hemorrhage", "Slashing and piercing hits open bleeding wounds: each stack bleeds 1% of the hit every second for 5s. Up to 15 stacks; a two-handed slashing weapon adds 3 per hit. Bloodless foes do not bleed."),
        new PerkInfo(50, "Execute", "+15% axe damage, and a further +10% against enemies below 40% health."),
    };

    private sealed class Stacks
    {
        public int Count;
        public float Until;
    }

    private static readonly Dictionary<Character, Stacks> Rending = new Dictionary<Character, Stacks>();

    public static bool HasExecutionerPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Executioner, level);
    }

    /// <summary>
    /// An axe hit adds Rending Rhythm stacks (1, or 2 for a secondary attack) up to the cap and
    /// refreshes them (the hit hook calls this).
    /// </summary>
    public static void AddRendingStacks(Player player, int added, Vector3 point)
    {
        if (player == null)
            return;
        int max = PerkConfig.Int("RENDING_RHYTHM_MAX_STACKS", 15);
        float ttl = PerkConfig.Float("RENDING_RHYTHM_DURATION", 8f);
        int count = Mathf.Min(max, GetRendingStacks(player) + added);
        Rending[player] = new Stacks { Count = count, Until = Time.time + ttl };
        // The icon first: the edge glow watches for it.
        ExecutionerBuffVisibility.ShowRendingRhythm(player, count, max, ttl);
        ExecutionerFx.RendingEdge(player, ttl);
        ExecutionerFx.Rend(point, count, max);
    }

    /// <summary>The player's live Rending Rhythm stacks; 0 once they ran out.</summary>
    public static int GetRendingStacks(Player player)
    {
        if (player == null || !Rending.TryGetValue(player, out Stacks stacks))
            return 0;
        return Time.time < stacks.Until ? stacks.Count : 0;
    }
}
