/*
 * Holds the numbers the body effects read, as public static fields that any code can read or
 * overwrite while the game runs. The fields are grouped by effect, and many come as a base value
 * beside one with the same name ending in Top. BodySoot reads the burn timing, soot shape and
 * player mark fields when it grows, fades and draws its marks. A soot skin that has already been
 * drawn picks up a changed value once its holder's revision or ClassFxDebug.TuneRevision moves,
 * because Draw skips an upload only while both still match.
 */
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Every number the body effects read.
    /// </summary>
    public static class BodyFxTune
    {
        // --- Burned --------------------------------------------------------
        public static float BurnCover = 0.10f;
        public static float BurnCoverTop = 0.75f;
        public static float BurnCoverCurve = 1.6f;
        public static float BurnPatchScale = 3.2f;
        public static float BurnEdge = 0.16f;
        /// <summary>
        /// Written into the second slot of each ordinary soot mark's B vector. The char mark puts
        /// BurnCharDark in that slot instead.
        /// </summary>
        public static float BurnScorch = 0.85f;
        public static float BurnRimBoost = 1.00f;
        public static float BurnRimWidth = 0.08f;
        public static float BurnSkinGlow = 0.12f;
        public static float BurnHeat = 0.10f;
        public static float BurnPulse = 0.25f;
        public static float BurnSpots = 8f;
        public static float BurnSpotsTop = 48f;
        public static float BurnPatch = 0.08f;
        public static float BurnFlameRate = 5f;
        public static float BurnFlameRateTop = 4f;
        public static float BurnFlameSize = 0.16f;
        public static float BurnFlameSizeTop = 0.24f;
        public static float BurnFlameLifeMin = 0.30f;
        public static float BurnFlameLifeMax = 0.50f;
        public static float BurnRise = 0.30f;
        public static float BurnRiseTop = 0.55f;
        public static float BurnTongueRate = 1.2f;
        public static float BurnTongueRateTop = 1.8f;
        public static float BurnTongueScale = 1.7f;
        public static float BurnLift = 0.30f;
        public static float BurnFlameIntensity = 0.8f;
        public static float BurnBodyRate = 2f;
        public static float BurnBodySize = 0.26f;
        public static float BurnBodyIntensity = 0.2f;
        public static float BurnEmberRate = 0.5f;
        public static float BurnSmokeRateTop = 0.2f;
        /// <summary>
        /// Base soot mark radius. Each mark gets this value times the body's scale times a random
        /// 0.8 to 1.3, so at scale 1 a mark lands between 0.144 and 0.234 before growth and spread
        /// are applied.
        /// </summary>
        public static float BurnSootRadius = 0.18f;
        /// <summary>
        /// Copied unchanged into the third slot of every soot mark's A vector, including the char
        /// mark's.
        /// </summary>
        public static float BurnSootRagged = 0.6f;
        /// <summary>
        /// Copied into the first slot of every soot mark's B vector, including the char mark's.
        /// </summary>
        public static float BurnSootSoft = 0.7f;

        /// <summary>Seconds of burning before a body begins to go dark.</summary>
        public static float BurnRampSeconds = 15f;
        /// <summary>
        /// Seconds a new soot mark takes to grow from nothing to full while burning continues, with
        /// values under 0.1 treated as 0.1. At 4, a mark is half grown after 2 seconds. Its drawn
        /// radius is then 0.675 of full, because the radius is lerped up from 0.35 of full by
        /// growth.
        /// </summary>
        public static float BurnScorchSeconds = 4f;

        /// <summary>Soot radius multiplier at the end of the whole burn.</summary>
        public static float BurnSootSpread = 2.2f;
        /// <summary>Seconds after the ramp over which the body goes to char.</summary>
        public static float BurnCharSeconds = 45f;
        /// <summary>How close to black char lands.</summary>
        public static float BurnCharDark = 0.92f;

        // --- Venom ---------------------------------------------------------
        public static float VenomCover = 0.30f;
        public static float VenomCoverTop = 0.95f;
        public static float VenomPatchScale = 1.2f;
        public static float VenomVeinScale = 5f;
        public static float VenomWarp = 0.35f;
        public static float VenomEdge = 0.15f;
        public static float VenomGrowSeconds = 1.5f;
        public static float VenomVein = 0.018f;
        public static float VenomVeinTop = 0.045f;
        public static float VenomFine = 0.25f;
        public static float VenomFineTop = 1f;
        public static float VenomThrob = 0.35f;
        public static float VenomSkinIntensity = 1f;
        public static float VenomSpots = 8f;
        public static float VenomSpotsTop = 26f;
        public static float VenomPatch = 0.02f;
        public static float VenomBubbleRate = 1.5f;
        public static float VenomBubbleRateTop = 3f;
        public static float VenomBubbleSize = 0.028f;
        public static float VenomRunRate = 3f;
        public static float VenomRunSize = 0.03f;
        public static float VenomRunSpeed = 0.1f;
        public static float VenomDripRate = 0.8f;
        public static float VenomDripRateTop = 2.2f;
        public static float VenomDripSize = 0.07f;
        public static float VenomFumeRate = 0f;
        public static float VenomFumeRateTop = 0.25f;
        public static float VenomFumeSize = 0.24f;

        // --- Bleed ---------------------------------------------------------
        public static float BleedCutMin = 0.10f;
        public static float BleedCutMax = 0.26f;
        public static float BleedCutVary = 0.4f;
        public static float BleedHeavyLength = 2f;
        public static float BleedHoleArrow = 0.040f;
        public static float BleedHoleSpear = 0.075f;
        public static float BleedHoleKnife = 0.055f;
        public static float BleedHoleGush = 3f;

        // --- Stuck weapons -------------------------------------------------
        public static float StuckArrowSize = 0.6f;
        public static float StuckArrowSink = 0.1f;
        public static float StuckSpearSink = 0.5f;
        public static float StuckSpearOut = 0.45f;
        public static float StuckSpearMost = 0.65f;
        public static float StuckSpearSeconds = 120f;

        // --- Player marks --------------------------------------------------
        public static float PlayerMarkSeconds = 60f;
        /// <summary>
        /// Seconds a player's soot takes to fade out once it has gone unburnt for more than
        /// PlayerMarkSeconds, floored at 0.1. Setting PlayerMarkSeconds to 0 or below turns both
        /// the fade and the removal off.
        /// </summary>
        public static float PlayerMarkFade = 2f;
        public static float PlayerStuckBleed = 6f;

        // --- Bleed flow ----------------------------------------------------
        public static float BleedRollLimb = 18f;
        public static float BleedRollTrunk = 55f;
        public static float BleedCutStart = 0.55f;
        public static float BleedGapeStart = 0.8f;
        public static float BleedGapeFull = 1.7f;
        public static float BleedCutIntensity = 1.3f;
        public static float BleedMinGirth = 0.05f;
        public static float BleedPatch = 0.025f;
        public static float BleedRunRate = 14f;
        public static float BleedRunSize = 0.03f;
        public static float BleedRunSpeed = 0.16f;
        public static float BleedDripRate = 3f;
        public static float BleedDripRateTop = 2.2f;
        public static float BleedDripSize = 0.065f;
        public static float BleedHealthFull = 0.9f;

        // --- Spirit --------------------------------------------------------
        public static float SpiritCover = 0.25f;
        public static float SpiritCoverTop = 0.97f;
        public static float SpiritCoverCurve = 1.1f;
        public static float SpiritPatchScale = 2.4f;
        public static float SpiritEdge = 0.20f;
        public static float SpiritCrack = 0.035f;
        public static float SpiritCrackTop = 0.08f;
        public static float SpiritCrackCells = 4f;
        public static float SpiritCrackWarp = 0.25f;
        public static float SpiritHair = 0.15f;
        public static float SpiritHairTop = 0.9f;
        public static float SpiritThrob = 0.25f;
        public static float SpiritThrobTop = 0.55f;
        public static float SpiritSkinIntensity = 1.3f;
        public static float SpiritSkinIntensityTop = 2.2f;
        public static float SpiritGrowSeconds = 1.2f;
        public static float SpiritSpots = 8f;
        public static float SpiritSpotsTop = 40f;
        public static float SpiritPatch = 0.07f;
        public static float SpiritWispRate = 1.2f;
        public static float SpiritWispRateTop = 1f;
        public static float SpiritWispWidth = 0.030f;
        public static float SpiritWispWidthTop = 0.045f;
        public static float SpiritWispTrail = 0.45f;
        public static float SpiritWispCurl = 0.5f;
        public static float SpiritRise = 0.5f;
        public static float SpiritRiseTop = 0.9f;
        public static float SpiritWispIntensity = 1f;
        public static float SpiritLightTop = 0.6f;
        public static float SpiritMoteRate = 0.5f;
        public static float SpiritMoteSize = 0.045f;
        public static float SpiritVeilRateTop = 0.22f;
        public static float SpiritVeilSize = 0.34f;

        // --- Chilled -------------------------------------------------------
        public static float FrostSpots = 6f;
        public static float FrostSpotsTop = 34f;
        public static float FrostGlintRate = 1.6f;
        public static float FrostGlintSize = 0.045f;
        public static float FrostFlakeRate = 0.45f;
        public static float FrostFlakeSize = 0.028f;
        public static float FrostMistRate = 0.16f;
        public static float FrostMistRateTop = 0.3f;
        public static float FrostMistSize = 0.42f;
        public static float FrostMistSink = 0.24f;

        // --- What a kill looks like ----------------------------------------
        public static float BloodOtherBright = 0.40f;
        public static float BloodOtherDark = 0.24f;
        public static float FullDistance = 25f;
        public static float CutDistance = 60f;
    }
}
