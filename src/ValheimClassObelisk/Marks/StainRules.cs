// The pure rules of a kept ground stain: its lattice, its washing out in the weather, its fade-in.
using System;

namespace ValheimClassObelisk.Marks
{
    internal static class StainRules
    {
        /// <summary>
        /// The lattice corners that cover min..max, on the world grid of the given cell so
        /// stains laid apart still line up: start is the grid line at or below min, and count
        /// the corners from there to the line at or above max, never fewer than two. For
        /// example, 0.3..1.2 in 0.5 cells starts at 0 with 4 corners (0, 0.5, 1, 1.5).
        /// </summary>
        public static void LatticeSpan(float min, float max, float cell, out float start, out int count)
        {
            if (max < min) { float swap = min; min = max; max = swap; }
            start = (float)Math.Floor(min / cell) * cell;
            float end = (float)Math.Ceiling(max / cell) * cell;
            count = Math.Max(2, (int)Math.Round((end - start) / cell) + 1);
        }

        /// <summary>
        /// Gone once the stain has been wet for the limit. A limit of zero or less never washes.
        /// </summary>
        public static bool Washed(float wet, float limit)
        {
            return limit > 0f && wet >= limit;
        }

        /// <summary>
        /// The stain's strength as the weather wears it: 1 when dry, falling evenly to 0 at the
        /// limit. For example, 30 s wet of a 120 s limit gives 0.75.
        /// </summary>
        public static float Alpha(float wet, float limit)
        {
            if (limit <= 0f) return 1f;
            return Math.Min(1f, Math.Max(0f, 1f - wet / limit));
        }

        /// <summary>
        /// How far a spot has faded in at this age: 0 at birth, 1 once its fade time has passed.
        /// </summary>
        public static float Appear(float age, float fade)
        {
            if (fade <= 0f) return 1f;
            return Math.Min(1f, Math.Max(0f, age / fade));
        }
    }
}
