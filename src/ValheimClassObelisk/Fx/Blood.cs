using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// The colour a creature bleeds, read from its hit effects: the "blood_drop" particle burst
    /// that spouts from it when it is hit, or failing that the stain it leaves.
    /// </summary>
    internal static class Blood
    {
        // A burst is blood when its renderer's material is named "blood_drop".
        private const string DropMaterial = "blood_drop";

        // The particle systems that make the stain and decal a hit leaves.
        private const string StainSystem = "blob_splat";
        private const string DecalSystem = "blood_decal";

        // Telling red from not-red, by hue: within a few degrees of red, and coloured at all.
        private const float RedHue = 0.07f;
        private const float GreyBelow = 0.2f;

        // The least saturation a non-red blood gets, and how much of its saturation a ground stain keeps.
        private const float MinSaturation = 0.75f;
        private const float GroundSaturation = 0.85f;

        // Each prefab's blood is read once and cached by its name's hash.
        public static BloodLook Of(Character character)
        {
            if (character == null)
                return None;
            // All characters whose prefab names hash alike share one entry, so every instance of a
            // prefab gets the result read from whichever instance came first.
            int key = Utils.GetPrefabName(character.gameObject).GetStableHashCode();
            BloodLook look;
            if (!ByPrefab.TryGetValue(key, out look))
            {
                look = Read(character);
                // A no-blood result is cached too, so a creature without hit effects is not
                // scanned again until Clear runs.
                ByPrefab[key] = look;
            }
            return look;
        }

        public static void Clear()
        {
            ByPrefab.Clear();
        }

        public static string Describe(Character character)
        {
            if (character == null)
                return "no target";
            BloodLook look = Of(character);
            return Utils.GetPrefabName(character.gameObject)
                + (look.Bleeds
                    ? " bleeds #" + ColorUtility.ToHtmlStringRGB(look.Bright) + " / #" + ColorUtility.ToHtmlStringRGB(look.Dark)
                    : " does not bleed");
        }

        /// <summary>
        /// The default look has Bleeds false, which is what callers see for a null character or no
        /// usable emitters.
        /// </summary>
        private static readonly BloodLook None = default(BloodLook);
        private static readonly Dictionary<int, BloodLook> ByPrefab = new Dictionary<int, BloodLook>();

        // The creature's blood from the raw colour of its own hit effects.
        private static BloodLook Read(Character character)
        {
            Color burst;
            string from;
            if (!Vanilla(character, out burst, out from))
                return None;
            BloodLook look = FromVanilla(burst);

            // The ground it leaves, when it leaves one of its own: the stain effect under it.
            Color splat;
            if (SplatColour(character, out splat))
            {
                look.HasGround = true;
                look.Ground = splat;
            }

            return look;
        }

        // The colour of the creature's stain on the ground: the start colour of the first
        // particle system named "blob_splat" in its hit effects, with its saturation toned down.
        private static bool SplatColour(Character character, out Color colour)
        {
            colour = Color.clear;
            EffectList.EffectData[] effects = character != null && character.m_hitEffects != null ? character.m_hitEffects.m_effectPrefabs : null;
            if (effects == null)
                return false;
            foreach (EffectList.EffectData effect in effects)
            {
                if (effect == null || effect.m_prefab == null)
                    continue;
                foreach (ParticleSystem system in effect.m_prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // This only looks for the stain system, not the decal, and the first match
                    // wins without any comparison of colours.
                    if (!system.name.ToLowerInvariant().StartsWith(StainSystem))
                        continue;
                    var gradient = system.main.startColor;
                    switch (gradient.mode)
                    {
                        case ParticleSystemGradientMode.Color:
                            colour = gradient.color;
                            break;
                        case ParticleSystemGradientMode.TwoColors:
                            // A random pick between two colours: take the halfway mix.
                            colour = Color.Lerp(gradient.colorMin, gradient.colorMax, 0.5f);
                            break;
                        default:
                            // Gradient modes are sampled at their midpoint, with a 0.5 random
                            // blend.
                            colour = gradient.Evaluate(0.5f, 0.5f);
                            break;
                    }
                    float h, s, v;
                    Color.RGBToHSV(colour, out h, out s, out v);
                    // For example, a stain saturation of 0.8 becomes 0.68, and hue and value are
                    // unchanged.
                    colour = Color.HSVToRGB(h, s * GroundSaturation, v);
                    colour.a = 1f;
                    return true;
                }
            }
            return false;
        }

        internal static bool IsRed(Color colour)
        {
            float h, s, v;
            Color.RGBToHSV(colour, out h, out s, out v);
            // Hue runs from 0 to 1 and wraps at red, so 0.93 mirrors 0.07 (about 25 degrees) on
            // the other side. A hue of 0.95 counts as red. This matches FromVanilla's red branch,
            // because its grey test also cuts at 0.2.
            return s >= GreyBelow && (h < RedHue || h > 0.93f);
        }

        // The colour a creature's vanilla emitters give it: the burst (whose renderer's material is
        // named "blood_drop") when there is one, otherwise the stain ("blob_splat") or decal
        // ("blood_decal") of the impact. Reads the particles' own start colours.
        internal static bool Vanilla(Character character, out Color raw, out string from)
        {
            raw = Color.clear;
            from = "";
            EffectList.EffectData[] effects = character != null && character.m_hitEffects != null ? character.m_hitEffects.m_effectPrefabs : null;
            if (effects == null)
                return false;
            Color burst = Color.clear;
            Color splat = Color.clear;
            // The -1 starts below any real score, so even a black or grey colour scoring 0 is
            // kept, and a score of 0 or more means a system was found.
            float burstRich = -1f;
            float splatRich = -1f;
            foreach (EffectList.EffectData effect in effects)
            {
                if (effect == null || effect.m_prefab == null)
                    continue;
                foreach (ParticleSystem system in effect.m_prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                    string material = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name.ToLowerInvariant() : string.Empty;
                    string name = system.name.ToLowerInvariant();
                    // The material is tested before the name, so a blood_drop system is a burst
                    // whatever it is called.
                    if (material.StartsWith(DropMaterial))
                        Richest(system.main.startColor, ref burst, ref burstRich);
                    else if (name.StartsWith(StainSystem) || name.StartsWith(DecalSystem))
                        Richest(system.main.startColor, ref splat, ref splatRich);
                }
            }
            // A burst always wins over a stain, even a duller one.
            if (burstRich >= 0f)
            {
                raw = burst;
                from = "drop";
                return true;
            }
            if (splatRich >= 0f)
            {
                raw = splat;
                from = "stain";
                return true;
            }
            return false;
        }

        // Keeps whichever of the gradient's colours has the most saturation times value, when it
        // beats the best seen so far.
        private static void Richest(ParticleSystem.MinMaxGradient gradient, ref Color best, ref float bestRich)
        {
            Color[] colours;
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color:
                    colours = new[] { gradient.color };
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    colours = new[] { gradient.colorMin, gradient.colorMax };
                    break;
                default:
                    // For gradient modes, both ends of the gradient are compared.
                    colours = new[] { gradient.Evaluate(0f, 0.5f), gradient.Evaluate(1f, 0.5f) };
                    break;
            }
            foreach (Color c in colours)
            {
                float h, s, v;
                Color.RGBToHSV(c, out h, out s, out v);
                // Strictly greater, so on a tie the colour seen first stays. Full red (s 1, v 1)
                // scores 1 and beats dark red (s 1, v 0.5) at 0.5.
                if (s * v > bestRich)
                {
                    bestRich = s * v;
                    best = c;
                }
            }
        }

        private static BloodLook FromVanilla(Color vanilla)
        {
            float h, s, v;
            Color.RGBToHSV(vanilla, out h, out s, out v);

            // A burst with hardly any colour keeps its own colour, with a darker shade of it.
            if (s < GreyBelow)
            {
                // The grey test comes before the hue test, so a washed-out pink below 0.2
                // saturation keeps its own colour rather than the fresh blood colours. The dark
                // tone is 60 % of each channel, so 0.5 grey becomes 0.3.
                Color grey = new Color(vanilla.r, vanilla.g, vanilla.b, 1f);
                return new BloodLook
                {
                    Bleeds = true,
                    Bright = grey,
                    Dark = new Color(grey.r * 0.6f, grey.g * 0.6f, grey.b * 0.6f, 1f),
                };
            }
            // Any red one gets the mod's own fresh blood colours.
            if (h < RedHue || h > 0.93f)
                return new BloodLook
                {
                    Bleeds = true,
                    Bright = Pal.BloodFresh,
                    Dark = Pal.BloodFreshDark,
                };

            // Any other colour keeps its hue, with a saturation floor and its own bright and dark.
            s = Mathf.Max(s, MinSaturation);
            // Only the hue comes through unchanged. Saturation is floored, so 0.4 becomes 0.75,
            // and brightness is replaced by the two tuned values.
            return new BloodLook
            {
                Bleeds = true,
                Bright = Color.HSVToRGB(h, s, BodyFxTune.BloodOtherBright),
                Dark = Color.HSVToRGB(h, s, BodyFxTune.BloodOtherDark),
            };
        }
    }
}
