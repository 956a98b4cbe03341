using System;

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
    /// Kill XP of a creature prefab from the creature XP table. No table is configured, so every
    /// creature is unknown and the caller falls back to its health-based XP.
    /// </summary>
    public static float GetBaseXPForCreature(string prefab, out bool known)
    {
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
