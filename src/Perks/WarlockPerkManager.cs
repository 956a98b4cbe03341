// The Warlock's perks: list, level check, Blood Pact, the Bloodwell / Sanguine Reclamation charge, summon damage, eitr and food.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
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

        /// <summary>
        /// A blood-magic cast paid with health: Blood Pact starts (its status first, then the look),
        /// and the cast adds a Bloodwell charge, a high one when it cost at least the set share of
        /// the maximum health.
        /// </summary>
        public static void OnHealthSacrifice(Player player, float sacrificed)
        {
            if (player == null || sacrificed <= 0f)
                return;
            if (HasWarlockPerk(player, 30))
            {
                float bonus = PerkConfig.Float("BLOOD_PACT_BONUS", 0.2f);
                SE_Stats se = PerkStatus.Seat(player, "SE_BloodPact", "Blood Pact", PerkConfig.Float("BLOOD_PACT_DURATION", 8f));
                if (se != null)
                    se.m_tooltip = string.Format("+{0}% blood magic and summon damage", (bonus * 100f).ToString("0.#"));
                WarlockFx.BloodPact(player);
            }
            if (HasWarlockPerk(player, 50))
                AddBloodwellCharge(player, sacrificed >= PerkConfig.Float("HIGH_SACRIFICE_PERCENT_THRESHOLD", 0.15f) * player.GetMaxHealth());
        }

        /// <summary>The summon damage bonus of the player's perks: Forbidden Knowledge, and Blood Pact while it holds.</summary>
        public static float SummonDamageMultiplier(Player player)
        {
            float bonus = 0f;
            if (HasWarlockPerk(player, 10))
                bonus += PerkConfig.Float("FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", 0.07f);
            if (HasWarlockPerk(player, 30) && IsBloodPactActive(player))
                bonus += PerkConfig.Float("BLOOD_PACT_BONUS", 0.2f);
            return 1f + bonus;
        }

        private sealed class HealWindow
        {
            public float Start = -1f;
            public float Healed;
        }

        private static readonly Dictionary<Character, HealWindow> Healing = new Dictionary<Character, HealWindow>();

        internal static void Forget(Player player)
        {
            Bloodwell.Remove(player);
            Healing.Remove(player);
        }

        /// <summary>While Sanguine Reclamation holds, blood magic and summon damage heals the player a share, up to the cap each second.</summary>
        public static void Reclaim(Player player, Character target, float damage)
        {
            if (player == null || damage <= 0f || player.IsDead() || !IsSanguineReclamationActive(player))
                return;
            if (!Healing.TryGetValue(player, out HealWindow window))
                Healing[player] = window = new HealWindow();
            if (Time.time - window.Start >= 1f)
            {
                window.Start = Time.time;
                window.Healed = 0f;
            }
            float heal = Mathf.Min(damage * PerkConfig.Float("SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", 0.05f),
                PerkConfig.Float("SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", 5f) - window.Healed);
            if (heal <= 0f)
                return;
            window.Healed += heal;
            player.Heal(heal, true);
            WarlockFx.LifeLine(target, player);
        }

        // The player's blood-magic hits and the hits of summons raised with blood magic: the summon
        // damage bonus before the damage, Sanguine Reclamation's healing after it.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitPatch
        {
            private static Player Warlock(Character victim, HitData hit, out bool summon)
            {
                summon = false;
                Character attacker = hit != null ? hit.GetAttacker() : null;
                if (attacker == null || victim == null || victim is Player)
                    return null;
                if (attacker is Player player)
                    return hit.m_skill == Skills.SkillType.BloodMagic ? player : null;
                summon = ClassCombatManager.GetCommandedSummonSkill(attacker) == Skills.SkillType.BloodMagic;
                return summon ? ClassCombatManager.GetCommandingPlayer(attacker) : null;
            }

            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                Player player = Warlock(__instance, hit, out bool summon);
                if (player == null || !summon)
                    return;
                float multiplier = SummonDamageMultiplier(player);
                if (multiplier > 1f)
                    hit.m_damage.Modify(multiplier);
            }

            [HarmonyPostfix]
            private static void Postfix(Character __instance, HitData hit)
            {
                Player player = Warlock(__instance, hit, out bool summon);
                if (player != null && HasWarlockPerk(player, 50))
                    Reclaim(player, __instance, hit.GetTotalDamage());
            }
        }

        // A blood-magic attack that started, paid with health, is a health sacrifice.
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class CastPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                if (__result && character is Player player && weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic)
                    OnHealthSacrifice(player, __instance.GetAttackHealth());
            }
        }

        // Dark Efficiency: blood magic costs less eitr; health costs are left alone.
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr))]
        private static class EitrPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref float __result, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
            {
                Player player = ___m_character as Player;
                if (__result > 0f && player != null && ___m_weapon != null && ___m_weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic
                    && HasWarlockPerk(player, 40))
                    __result *= PerkConfig.DARK_EFFICIENCY_EITR_MULT_v;
            }
        }

        // Blood Feast: the health food gives is raised (the character's own base is not food).
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class FoodHealthPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref float hp)
            {
                float food = hp - __instance.m_health;
                if (food > 0f && HasWarlockPerk(__instance, 20))
                    hp += food * PerkConfig.Float("BLOOD_FEAST_FOOD_HEALTH_BONUS", 0.15f);
            }
        }

        // Blood Feast: eating seats SE_BloodFeast, which raises the food's health regeneration while the food lasts.
        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        private static class EatPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || !HasWarlockPerk(__instance, 20))
                    return;
                float bonus = PerkConfig.Float("BLOOD_FEAST_REGEN_BONUS", 0.15f);
                SE_Stats se = PerkStatus.Seat(__instance, "SE_BloodFeast", "Blood Feast", item.m_shared.m_foodBurnTime);
                if (se == null)
                    return;
                se.m_healthRegenMultiplier = 1f + bonus;
                se.m_tooltip = string.Format("+{0}% food health and +{1}% health regeneration",
                    (PerkConfig.Float("BLOOD_FEAST_FOOD_HEALTH_BONUS", 0.15f) * 100f).ToString("0.#"), (bonus * 100f).ToString("0.#"));
            }
        }

        /// <summary>True while SE_BloodPact (from a health sacrifice) is on the player.</summary>
        public static bool IsBloodPactActive(Player player)
        {
            return PerkStatus.Has(player, "SE_BloodPact");
        }
    }
}
