using System;
using System.Collections.Generic;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// How far a body has to be lifted or turned to keep it out of the ground, as plain numbers.
/// </summary>
internal static class GroundLift
{
    /// <summary>The largest lift any sample needs; samples with no ground under them are skipped.</summary>
    public static float Need(IList<float> ground, IList<float> bottom, float margin)
    {
        // Never negative. Example: ground 1.0, margin 0.05, bottom 0.9 gives a lift of 0.15.
        float need = 0f;
        // Samples pair up by index. Extra entries in the longer list are ignored.
        int count = Math.Min(ground.Count, bottom.Count);
        for (int i = 0; i < count; i++)
        {
            if (!float.IsNaN(ground[i]))
            {
                need = Math.Max(need, ground[i] + margin - bottom[i]);
            }
        }

        return need;
    }

    /// <summary>
    /// The turn, tried in steps either way, that takes the body clear of the ground; failing that,
    /// the one that at least halves the lift needed, or no turn at all.
    /// </summary>
    public static float Turn(Func<float, float> needAt, float step, float most)
    {
        float best = 0f;
        float straight = needAt(0f);
        float least = straight;
        // Already clear, or no usable step: no turn.
        if (straight <= 0f || step <= 0f)
        {
            return 0f;
        }

        // The 0.001 slack lets the last step reach the most despite float drift in the sum. Each
        // angle tries + before −, so ties favour the positive turn.
        for (float angle = step; angle <= most + 0.001f; angle += step)
        {
            foreach (float tried in new[] { angle, -angle })
            {
                float need = needAt(tried);
                if (need <= 0f)
                {
                    return tried;
                }

                if (need < least)
                {
                    least = need;
                    best = tried;
                }
            }
        }

        // Example: straight needs 0.4. A best of 0.2 keeps the turn, while 0.25 gives none.
        return least <= straight * 0.5f ? best : 0f;
    }

    /// <summary>
    /// The lift clamped to 0..most.
    /// </summary>
    public static float Whole(float need, float most) =>
        Math.Max(0f, Math.Min(need, most));
}
