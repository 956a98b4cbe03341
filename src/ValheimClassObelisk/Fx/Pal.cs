/*
 * Named colours shared by the effects, grouped by element or theme: fire, frost, venom, storm,
 * spirit, blood, then a general set. Colours built from three values are opaque, because Unity's
 * three-argument Color sets alpha to 1. Those given a fourth value below 1, such as Mist, Shadow,
 * Smoke and Dust, are partly transparent. They are static readonly because Color, being a struct,
 * cannot be const.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class Pal
    {
        /// <summary>
        /// Fire ramp from a pale hot core through orange to dark ember red, plus a separate light
        /// tint.
        /// </summary>
        public static readonly Color FireCore = new Color(1f, 0.86f, 0.5f);
        public static readonly Color FireMid = new Color(1f, 0.46f, 0.12f);
        public static readonly Color FireEnd = new Color(0.42f, 0.08f, 0.02f);
        public static readonly Color FireLight = new Color(1f, 0.56f, 0.22f);

        public static readonly Color Frost = new Color(0.74f, 0.90f, 1f);
        public static readonly Color FrostDeep = new Color(0.42f, 0.7f, 1f);
        public static readonly Color FrostLight = new Color(0.6f, 0.82f, 1f);
        /// <summary>
        /// Mist tints carry low alpha, 0.38 and 0.26.
        /// </summary>
        public static readonly Color Mist = new Color(0.86f, 0.93f, 1f, 0.38f);
        public static readonly Color MistLight = new Color(0.92f, 0.96f, 1f, 0.26f);

        public static readonly Color Venom = new Color(0.52f, 0.92f, 0.2f);
        public static readonly Color VenomDrop = new Color(0.34f, 0.7f, 0.1f, 0.95f);
        public static readonly Color VenomDark = new Color(0.18f, 0.4f, 0.05f, 0.95f);

        public static readonly Color Storm = new Color(0.58f, 0.78f, 1f);
        public static readonly Color StormCore = new Color(0.88f, 0.95f, 1f);
        /// <summary>
        /// Golden variant of the storm pair, with the same core-and-outer split.
        /// </summary>
        public static readonly Color GoldStorm = new Color(1f, 0.8f, 0.36f);
        public static readonly Color GoldStormCore = new Color(1f, 0.96f, 0.82f);

        public static readonly Color Spirit = new Color(0.6f, 1f, 0.9f);
        public static readonly Color SpiritHaze = new Color(0.5f, 0.95f, 0.85f, 0.28f);

        /// <summary>
        /// Dark blood at alpha 0.95; the fresh pair is brighter and fully opaque.
        /// </summary>
        public static readonly Color Blood = new Color(0.42f, 0.02f, 0.02f, 0.95f);
        public static readonly Color BloodDark = new Color(0.25f, 0f, 0.01f, 0.95f);
        public static readonly Color BloodFresh = new Color(0.85f, 0.06f, 0.06f, 1f);
        public static readonly Color BloodFreshDark = new Color(0.6f, 0.02f, 0.03f, 1f);
        public static readonly Color Rend = new Color(1f, 0.42f, 0.32f);
        public static readonly Color ExecuteRed = new Color(0.95f, 0.12f, 0.08f);
        public static readonly Color Shadow = new Color(0.1f, 0.04f, 0.14f, 0.72f);

        public static readonly Color Violet = new Color(0.64f, 0.34f, 1f);
        public static readonly Color Gold = new Color(1f, 0.84f, 0.46f);
        public static readonly Color Steel = new Color(0.86f, 0.92f, 1f);
        public static readonly Color Amber = new Color(1f, 0.62f, 0.22f);
        public static readonly Color Bronze = new Color(1f, 0.7f, 0.38f);
        public static readonly Color Brass = new Color(1f, 0.82f, 0.48f);
        public static readonly Color Wind = new Color(0.86f, 1f, 0.9f, 0.85f);
        public static readonly Color Crimson = new Color(0.92f, 0.1f, 0.14f);
        public static readonly Color CrimsonBright = new Color(1f, 0.32f, 0.3f);
        public static readonly Color Arcane = new Color(0.5f, 0.58f, 1f);
        public static readonly Color ArcanePink = new Color(0.84f, 0.52f, 1f);
        public static readonly Color Verdant = new Color(0.5f, 1f, 0.38f);
        public static readonly Color Leaf = new Color(0.4f, 0.68f, 0.22f, 0.95f);
        public static readonly Color Dust = new Color(0.46f, 0.41f, 0.34f, 0.5f);
        public static readonly Color Earth = new Color(0.12f, 0.10f, 0.08f, 0.85f);
        public static readonly Color Smoke = new Color(0.2f, 0.2f, 0.22f, 0.45f);
    }
}
