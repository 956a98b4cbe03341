using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimClassObelisk.Marks
{
    internal static class ArrowRules
    {
        // The game-free part of the arrow rules: which outcome applies to a hit, how a
        // broken arrow splits, the return table and the stored counts.
        public const float LeastFallingShare = 0.25f;   // the least share of the length that falls away
        public const float LeastStubShare = 0.05f;  // and the least share that stays in

        // Does one roll mean the arrow breaks? Below the chance.
        public static bool Breaks(double roll, float chance)
        {
            // The roll is in [0, 1]. A chance of 0 or less never breaks; a chance above 1 always
            // does.
            return (float)roll < chance;
        }

        // Which chance applies: hits on hard surfaces roll against the hard one; into
        // a body or anything else, the usual one.
        public static float BreakChance(SurfaceKind surface, bool intoBody, float usual, float hard)
        {
            // The hard chance applies only to a hard surface that is not a body.
            return surface == SurfaceKind.Hard && !intoBody ? hard : usual;
        }

        public static ArrowOutcome Decide(SurfaceKind surface, bool intoBody,
            bool broken, bool blocked, bool free)
        {
            // A free arrow cost nothing, so it gives nothing back.
            if (free) return ArrowOutcome.Dissolves;

            // The order matters. Free comes before water, water before a shield, and a shield
            // before a body, so a blocked shot into water is lost.
            if (surface == SurfaceKind.Water) return ArrowOutcome.Lost;
            if (blocked) return ArrowOutcome.InShield;

            // A body outranks the surface kind.
            if (intoBody) return broken ? ArrowOutcome.StubInCreature : ArrowOutcome.InCreature;

            if (surface == SurfaceKind.Hard) return broken ? ArrowOutcome.ShaftOnStone : ArrowOutcome.Bounces;
            if (surface == SurfaceKind.Soft) return broken ? ArrowOutcome.StubInGround : ArrowOutcome.Stands;
            return ArrowOutcome.Lost;   // something that is no surface at all
        }

        // Where a planted arrow breaks, between its back and its front: 'stubShare' of
        // its length back from where it is stuck, but never leaving less than
        // LeastFallingShare to fall or less than LeastStubShare in the surface.
        public static float BreakAt(float front, float back, float sunk, float stubShare)
        {
            float length = front - back;
            if (length <= 0f) return back;   // no measure: no arrow breaks

            // A negative 'sunk' counts as 0.
            float stuck = front - Math.Max(0f, sunk);   // where it bites with this much of it in

            // where a stuck arrow's shaft would snap: 'stubShare' of the length back
            // from the stuck point.
            float snapsAt = stuck - length * Math.Max(0f, Math.Min(1f, stubShare));

            // Example: front 1, back 0, sunk 0.15, share 0.4 gives length 1, stuck 0.85, snapsAt
            // 0.45. The limits are 0.25 and 0.8, so the break is at 0.45. With sunk 0.8, longest
            // 0.15 falls below shortest 0.25, so the break is at 0.2.
            float shortest = back + length * LeastFallingShare;
            float longest = stuck - length * LeastStubShare;
            if (longest < shortest)
            {
                // the two limits cross: break halfway between them, within the arrow.
                return Math.Max(back, Math.Min(front, (shortest + longest) * 0.5f));
            }
            // snapsAt is clamped into [shortest, longest].
            return Math.Min(longest, Math.Max(shortest, snapsAt));
        }

        // The return table: 'from>to' entries separated by ';' or ','; anything after
        // '=' in the 'from' part is ignored.
        public static Dictionary<string, string> ParseTable(string text)
        {
            // Keys are matched ordinally and case-sensitively.
            Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return table;

            foreach (string pair in text.Split(new[] { ';', ',' }))
            {
                int arrow = pair.IndexOf('>');
                // Pieces without '>', including empty ones, are skipped.
                if (arrow < 0) continue;

                string from = pair.Substring(0, arrow);
                int wall = from.IndexOf('=');
                if (wall >= 0) from = from.Substring(0, wall);

                from = from.Trim();
                string to = pair.Substring(arrow + 1).Trim();
                // Entries with an empty side are skipped. A repeated 'from' keeps the last target.
                if (from.Length > 0 && to.Length > 0) table[from] = to;
            }

            return table;
        }

        // What comes back: its own kind, unless the table converts it to a kind that
        // 'known' accepts (when given).
        public static string ReturnKind(string ammo, IDictionary<string, string> table)
        {
            return ReturnKind(ammo, table, null);
        }

        public static string ReturnKind(string ammo, IDictionary<string, string> table, Func<string, bool> known)
        {
            string converted;
            // A null ammo, a missing table or an unlisted ammo gives the ammo's own kind.
            if (table == null || ammo == null || !table.TryGetValue(ammo, out converted)) return ammo;
            // A target that 'known' rejects falls back to the ammo's own kind.
            return known != null && !known(converted) ? ammo : converted;
        }

        // The stored counts: 'kind:count' pairs joined by ';', kinds in ordinal order,
        // numbers in the invariant culture.
        public static string EncodeCounts(IDictionary<string, int> counts)
        {
            // No counts encodes as the empty string, which Holds treats as no arrows.
            if (counts == null || counts.Count == 0) return string.Empty;

            List<string> kinds = new List<string>();
            foreach (var pair in counts)
            {
                // Empty kinds and counts of zero or less are dropped. Sorting makes equal counts
                // encode to equal text. Example: {a:1, B:2} encodes as "B:2;a:1".
                if (!string.IsNullOrEmpty(pair.Key) && pair.Value > 0) kinds.Add(pair.Key);
            }
            kinds.Sort(StringComparer.Ordinal);

            StringBuilder text = new StringBuilder();
            foreach (string kind in kinds)
            {
                if (text.Length > 0) text.Append(';');
                text.Append(kind).Append(':').Append(counts[kind].ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        public static Dictionary<string, int> DecodeCounts(string text)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return counts;

            foreach (string pair in text.Split(';'))
            {
                // The last colon splits the pair, so a kind may contain ':'. A leading colon gives
                // an empty kind and is skipped.
                int colon = pair.LastIndexOf(':');
                if (colon <= 0) continue;

                string kind = pair.Substring(0, colon).Trim();
                int count;
                // Unparseable, zero and negative counts are dropped. A repeated kind is summed.
                if (kind.Length > 0
                    && int.TryParse(pair.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    && count > 0)
                {
                    int before;
                    counts.TryGetValue(kind, out before);
                    counts[kind] = before + count;
                }
            }
            return counts;
        }

        public static string AddCount(string text, string kind, int amount)
        {
            // The text is always re-encoded, so an amount of zero or less still normalises it.
            Dictionary<string, int> counts = DecodeCounts(text);
            if (!string.IsNullOrEmpty(kind) && amount > 0)
            {
                int before;
                counts.TryGetValue(kind, out before);
                counts[kind] = before + amount;
            }
            return EncodeCounts(counts);
        }
    }
}
