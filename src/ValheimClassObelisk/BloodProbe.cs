/*
 * Walks every prefab registered in ZNetScene and keeps those that carry a Character component. For
 * each particle emitter in a creature's hit effects, it writes one tab-separated row with the
 * emitter's start colour, its renderer's material, that material's colour properties and its main
 * texture name. A creature with no hit effects, or an effect with no particle systems, still gets
 * a marker row. The table is built in memory and written to BepInEx's config path in one call.
 * Dump then returns the creature count and the file path.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimClassObelisk
{
    // Scans creatures' hit-effect prefabs and writes the colours they declare to a TSV file
    // in the config folder.
    public static class BloodProbe
    {
        public static string Dump()
        {
            // With no scene loaded nothing is written, and this message is returned instead of a
            // path.
            if (ZNetScene.instance == null) return "no scene";
            var sb = new StringBuilder();
            sb.AppendLine(
                "creature\tfaction\teffect\tparticles\tstartColour\t" +
                "material\tmaterialColour\ttexture");

            // rows counts creatures, not output lines. A creature with three emitters adds 1 here
            // but three lines to the file.
            int rows = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null) continue;
                rows++;

                EffectList.EffectData[] effects = character.m_hitEffects != null
                    ? character.m_hitEffects.m_effectPrefabs : null;
                if (effects == null || effects.Length == 0)
                {
                    sb.AppendLine(prefab.name + "\t" + character.m_faction + "\t(none)");
                    continue;
                }

                foreach (EffectList.EffectData effect in effects)
                {
                    if (effect == null || effect.m_prefab == null) continue;
                    ParticleSystem[] emitters = effect.m_prefab
                        .GetComponentsInChildren<ParticleSystem>(true);
                    // No continue follows this, so the emitter loop below simply runs zero times.
                    if (emitters.Length == 0)
                    {
                        sb.AppendLine(prefab.name + "\t" + character.m_faction + "\t" +
                                      effect.m_prefab.name + "\t(no particles)");
                    }
                    foreach (ParticleSystem emitter in emitters)
                    {
                        ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
                        // sharedMaterial is read so that no per-renderer material copy is created
                        // just by inspecting it.
                        Material material = renderer != null ? renderer.sharedMaterial : null;
                        sb.AppendLine(string.Join("\t", new string[]
                        {
                            prefab.name,
                            character.m_faction.ToString(),
                            effect.m_prefab.name,
                            emitter.name,
                            Colour(emitter.main.startColor),
                            material != null ? material.name : "(none)",
                            MaterialColour(material),
                            material != null && material.mainTexture != null
                                ? material.mainTexture.name : "(none)"
                        }));
                    }
                }
            }

            string path = Path.Combine(Paths.ConfigPath, "vwc_blood_dump.tsv");
            // Overwrites any earlier dump. I/O errors are not caught and reach the caller.
            File.WriteAllText(path, sb.ToString());
            return rows + " creatures -> " + path;
        }

        private static string Colour(ParticleSystem.MinMaxGradient gradient)
        {
            // Single and two-colour modes are printed directly. For example, a range from red to
            // white prints #FF0000FF..#FFFFFFFF.
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return Hex(gradient.color);
                case ParticleSystemGradientMode.TwoColors:
                    return Hex(gradient.colorMin) + ".." + Hex(gradient.colorMax);
                default:
                    // Other modes: sample the middle of the gradient.
                    return gradient.mode + ":" + Hex(gradient.Evaluate(0.5f, 0.5f));
            }
        }

        private static string MaterialColour(Material material)
        {
            if (material == null) return "(none)";
            var list = new List<string>();
            // Every property in this list that the shader has gets its own entry, separated by
            // spaces. If none match, the result is (no colour).
            string[] names = { "_Color", "_TintColor", "_EmissionColor" };
            foreach (string name in names)
                if (material.HasProperty(name))
                    list.Add(name + "=" + Hex(material.GetColor(name)));
            return list.Count > 0 ? string.Join(" ", list.ToArray()) : "(no colour)";
        }

        private static string Hex(Color colour)
        {
            // The output is RGBA, so the last two hex digits are alpha.
            return "#" + ColorUtility.ToHtmlStringRGBA(colour);
        }
    }
}
