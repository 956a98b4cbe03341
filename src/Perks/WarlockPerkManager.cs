// The Warlock's perks: list, level check, Blood Pact state and the Bloodwell / Sanguine Reclamation charge.
using System.Collections.Generic;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    public static class WarlockPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Forbidden Knowledge", "+7% blood magic damage and summoned creature damage."),
            new PerkInfo(20, "Blood Feast", "Food grants 15% more health and its regeneration is increased by 15%."),
            new PerkInfo(30, "Blood Pact", "Sacrificing health grants +20% blood magic and summon damage for 8s."),
            new PerkInfo(40, "Dark Efficiency", "Blood magic eitr costs are 10% lower. Health sacrifice costs are unchanged."),
            new PerkInfo(50, "Sanguine Reclamation", "Every 4 Bloodwell charges (health-sacrificing blood magic casts) start it for 20s: blood magic and summon damage heals you for 5% of the damage dealt, at most 5 health per second."),
        };

        private static readonly Dictionary<Character, int> Bloodwell = new Dictionary<Character, int>();

        public static bool HasWarlockPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Warlock, level);
        }

        /// <summary>
        /// A health-sacrifice cast adds a Bloodwell charge, two for a high sacrifice. At the
        /// threshold the charges are spent and Sanguine Reclamation starts.
        /// </summary>
        public static void AddBloodwellCharge(Player player, bool highSacrifice)
        {
            if (player == null)
                return;
            int threshold = PerkConfig.Int("BLOODWELL_THRESHOLD", 4);
            Bloodwell.TryGetValue(player, out int charges);
            charges += highSacrifice ? 2 : 1;
            if (charges < threshold)
            {
                Bloodwell[player] = charges;
                SE_Stats well = PerkStatus.Seat(player, "SE_Bloodwell", "Bloodwell", 0f);
                if (well != null)
                    well.m_tooltip = string.Format("{0} / {1} Bloodwell charges", charges, threshold);
                WarlockFx.BloodwellCharge(player, charges);
                return;
            }
            Bloodwell[player] = 0;
            PerkStatus.Remove(player, "SE_Bloodwell");
            SE_Stats se = PerkStatus.Seat(player, "SE_SanguineReclamation", "Sanguine Reclamation", PerkConfig.Float("SANGUINE_RECLAMATION_DURATION", 20f));
            if (se != null)
                se.m_tooltip = string.Format("Blood magic and summon damage heals you for {0}% of the damage dealt, at most {1} health per second.",
                    (PerkConfig.Float("SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", 0.05f) * 100f).ToString("0.#"),
                    PerkConfig.Float("SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", 5f).ToString("0.#"));
            WarlockFx.Sanguine(player);
        }

        public static bool IsSanguineReclamationActive(Player player)
        {
            return PerkStatus.Has(player, "SE_SanguineReclamation");
        }

        /// <summary>True while SE_BloodPact (from a health sacrifice) is on the player.</summary>
        public static bool IsBloodPactActive(Player player)
        {
            return PerkStatus.Has(player, "SE_BloodPact");
        }
    }
}
