/*
 * Restores config entries whose hand-edited numbers fall outside their allowed range, which
 * BepInEx would otherwise quietly clamp. Snapshot parses the config file as plain text into a map
 * keyed by section and key joined with a NUL character. ResetOutOfRange walks the bound entries,
 * looks each one up in that map under the same key form, and puts any whose raw float or int text
 * breaks its AcceptableValueRange back to its default. The snapshot has to be taken while the file
 * still holds the user's text, and ResetOutOfRange has to run after the entries are bound, because
 * it only sees entries present in cfg.Keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn;

namespace ValheimClassObelisk
{
    // BepInEx clamps an out-of-range value as it is read from the file.
    // Entries whose raw text lies outside their limit are reset to the default instead.
    internal static class ResetRange
    {
        /// <summary>
        /// A null config, an empty path or a missing file all yield an empty map, which turns
        /// ResetOutOfRange into a no-op.
        /// </summary>
        public static Dictionary<string, string> Snapshot(ConfigFile cfg)
        {
            if (cfg == null || string.IsNullOrEmpty(cfg.ConfigFilePath) ||
                !System.IO.File.Exists(cfg.ConfigFilePath))
                return new Dictionary<string, string>();
            return ReadRaw(cfg.ConfigFilePath);
        }

        public static void ResetOutOfRange(ConfigFile cfg, Dictionary<string, string> raw)
        {
            if (cfg == null || raw == null || raw.Count == 0)
                return;

            int reset = 0;
            foreach (var key in cfg.Keys)
            {
                ConfigEntryBase entry = cfg[key];
                string text;
                // Entries with no line in the file are skipped, so a value never written by the
                // user is never reset.
                if (entry == null || !raw.TryGetValue(key.Section + "\0" + key.Key, out text))
                    continue;
                if (!OutOfRange(entry, text))
                    continue;

                entry.BoxedValue = entry.DefaultValue;
                reset++;
                Logger.LogWarning("[Config] " + key.Section + " / " + key.Key + " = " + text +
                                  " is outside its limit; reset to the default " +
                                  Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture) + ".");
            }

            // Saving happens only when at least one entry changed, and a failed save is ignored,
            // so the defaults still apply in memory for this session.
            if (reset > 0)
            {
                try { cfg.Save(); }
                catch (Exception) {}
            }
        }

        private static bool OutOfRange(ConfigEntryBase entry, string text)
        {
            var fr = entry.Description != null
                ? entry.Description.AcceptableValues as AcceptableValueRange<float>
                : null;
            if (fr != null)
            {
                float v;
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return false;
                // The negated comparisons make NaN count as out of range, since every comparison
                // with NaN is false. For a range of 0 to 1, the text "1.5" fails v <= 1 and
                // returns true. Text that does not parse returns false and is left alone.
                return !(v >= fr.MinValue) || !(v <= fr.MaxValue);
            }

            var ir = entry.Description != null
                ? entry.Description.AcceptableValues as AcceptableValueRange<int>
                : null;
            if (ir != null)
            {
                int v;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    return false;
                return v < ir.MinValue || v > ir.MaxValue;
            }
            // Entries with no range, or with a range over any other type, are never reset.
            return false;
        }

        /// <summary>
        /// Reads the file as minimal INI text, enough for BepInEx's section, comment and key =
        /// value layout.
        /// </summary>
        private static Dictionary<string, string> ReadRaw(string path)
        {
            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = string.Empty;
            try
            {
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    string l = line.Trim();
                    if (l.Length == 0 || l.StartsWith("#"))
                        continue;
                    if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        // Keys that appear before any section header are stored under an empty
                        // section name.
                        section = l.Substring(1, l.Length - 2);
                        continue;
                    }
                    int eq = l.IndexOf('=');
                    // A line with no '=', or one starting with '=', is skipped. The value keeps
                    // everything after the first '=', and a repeated key keeps its last value.
                    if (eq > 0)
                        raw[section + "\0" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) { Logger.LogWarning("[Config] could not read " + path + ": " + ex.Message); }
            // ReadAllLines fails before any line is read, so a read error leaves this map empty
            // and nothing gets reset.
            return raw;
        }
    }
}
