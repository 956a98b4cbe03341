using System;

/// <summary>
/// Helper functions to integrate XP requirements curve with existing ClassXPManager
/// </summary>
public static class XPCurveHelper
{
    /// <summary>
    /// Get XP required for a specific level according to new curve
    /// </summary>
    public static float GetXPRequiredForLevel(int level)
    {
        // Returns the XP needed for this one level only, not the running total; use
        // GetTotalXPForLevel for the cumulative amount.
        return ClassXPManager.XPRequirements.GetDeltaXPForLevel(level);
    }

    /// <summary>
    /// Get total XP needed to reach a level
    /// </summary>
    public static float GetTotalXPForLevel(int level)
    {
        return ClassXPManager.XPRequirements.GetTotalXPForLevel(level);
    }

    /// <summary>
    /// Get level from total class XP using new curve
    /// </summary>
    public static int GetLevelFromXP(float totalXP)
    {
        int calculatedLevel = ClassXPManager.XPRequirements.GetLevelFromTotalXP(totalXP);
        int maxLevel = ClassXPManager.XPRequirements.GetMaxLevel();
        // Clamps to the curve's maximum, so XP past the cap still reports the top level instead of
        // whatever GetLevelFromTotalXP computes beyond it.
        return System.Math.Min(calculatedLevel, maxLevel);
    }

    /// <summary>
    /// Get XP progress for current and next level
    /// </summary>
    public static (float currentProgress, float xpForNextLevel) GetXPProgress(float totalXP, int currentLevel)
    {
        return ClassXPManager.XPRequirements.GetProgress(totalXP, currentLevel);
    }
}
