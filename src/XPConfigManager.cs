using System;
using System.Globalization;

/// <summary>
/// The class XP curve and the kill values.
/// </summary>
public static class XPConfigManager
{
    /// <summary>The top class level: the 1-50 bar.</summary>
    private const int MaxLevel = 50;

    /// <summary>Each level costs this much more XP than the one before: level 2 needs 100, level 3 a further 200.</summary>
    private const float XPStepPerLevel = 100f;

    /// <summary>
    /// Cumulative XP needed to reach a level. Level 1 is where every class starts, at 0 XP; from
    /// there level L needs 100 × (L − 1) more than level L − 1, so level 10 needs 4 500 and level 50
    /// 122 500.
    /// </summary>
    public static float GetTotalXPForLevel(int level)
    {
        if (level <= 1)
            return 0f;
        return XPStepPerLevel * level * (level - 1) / 2f;
    }

    public static int GetMaxLevel()
    {
        return MaxLevel;
    }

    /// <summary>
    /// Kill XP of a creature prefab from the creature XP table (the Creature XP Table setting,
    /// "Prefab:XP" entries separated by commas). A prefab not listed is unknown, and the caller
    /// falls back to its health-based XP.
    /// </summary>
    public static float GetBaseXPForCreature(string prefab, out bool known)
    {
        foreach (string entry in (ClassObeliskMod.CreatureXPTable?.Value ?? string.Empty).Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length == 2 && parts[0].Trim() == prefab
                && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float xp))
            {
                known = true;
                return xp;
            }
        }
        known = false;
        return 0f;
    }

    /// <summary>
    /// Starred creatures scale the reward by their star count: 0 stars ×1, 1 star ×2, 2 stars ×3.
    /// </summary>
    public static float GetStarMultiplier(int stars)
    {
        return 1f + Math.Max(0, stars);
    }
}
