using System;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// How far a burn shows, as plain numbers.
/// </summary>
internal static class BurnRules
{
    /// <summary>The stronger of the burn's level and how long it has burnt, from 0 to 1.</summary>
    public static float Look(int level, int levels, float burntSeconds, float rampSeconds)
    {
        // The level is clamped to 1..levels and mapped linearly. With 5 levels, 1 → 0, 3 → 0.5 and
        // 5 → 1. A single level counts as full.
        float byLevel = levels > 1
            ? (Math.Max(1, Math.Min(levels, level)) - 1) / (float)(levels - 1)
            : 1f;
        // A ramp under 1 second is treated as 1, which also avoids dividing by zero.
        float byTime = Clamp01(burntSeconds / Math.Max(1f, rampSeconds));
        return Math.Max(byLevel, byTime);
    }

    /// <summary>How charred the body is once the ramp has passed, from 0 to 1.</summary>
    public static float Char(float burntSeconds, float rampSeconds, float charSeconds)
    {
        if (burntSeconds <= rampSeconds)
        {
            return 0f;
        }

        // With no char time, the body is fully charred as soon as the ramp passes.
        if (charSeconds <= 0f)
        {
            return 1f;
        }

        return Clamp01((burntSeconds - rampSeconds) / charSeconds);
    }

    private static float Clamp01(float value) =>
        value < 0f ? 0f : value > 1f ? 1f : value;
}
