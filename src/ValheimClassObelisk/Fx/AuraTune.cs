using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// The knobs of the five aura visuals in one place - what each stream gives and the little
    /// cadences, so a balance pass is one file and not five.
    /// </summary>
    public static class AuraTune
    {
        // Frost - a covering of plates, the glints and the shards.
        public static float FrostPlateCover = 0.42f;
        /// <summary>
        /// Applied to _Spike only when a shell is first made, so a change reaches new shells only.
        /// </summary>
        public static float FrostPlateLump = 0.03f;
        /// <summary>
        /// FrostPlateCover, unlike this, is read every frame, so changing it moves live coverings.
        /// </summary>
        public static int FrostSpots = 36;
        public static float FrostGlintRate = 0.7f;
        public static float FrostColdRate = 0.4f;
        public static float FrostShardRate = 14f;

        // Fire - a contained flame, ash at the feet and a ring where the heat is at the ground.
        public static int FireSpots = 32;
        public static float FireFlameRate = 3.5f;
        public static float FireFlameSize = 0.26f;
        public static float FireEdgeFlames = 15f;
        public static float FireEdgeTongues = 3.5f;
        public static float FireEmbers = 9f;
        public static float FireRingWidth = 0.3f;

        // Storm - a charge on the body and bolts that reach for the ground.
        public static int StormSpots = 18;
        public static float StormGlintRate = 3f;
        public static float StormArcRate = 1.3f;
        public static float StormGroundArcs = 8f;
        public static float StormStreakRate = 42f;

        // Verdant - leaves and sap, a spiralling runner and a pollen haze round the feet.
        public static float LeafHedge = 7f;
        public static float LeafSpiral = 6f;
        public static float Pollen = 6f;
        public static float VerdantRingWidth = 0.28f;

        // Rage - cracks in the skin with embers coming out of them, flames, the eyes and a
        // red beat on the ground.
        public static float RageCrackCover = 0.6f;
        public static int RageSpots = 44;
        public static float RageCrackIntensity = 1.5f;
        public static float RageCrackThrob = 0.9f;
        public static float RageEmberRate = 0.85f;
        public static float RageFlameRate = 0.45f;
        public static float RageFistFlames = 20f;
        public static float RageEyeSize = 0.055f;
        /// <summary>
        /// Read on every beat by RagePulse, so changes show on the next ring.
        /// </summary>
        public static float RageBeatReach = 1.7f;
        public static float RageBeatIntensity = 0.85f;
    }
}
