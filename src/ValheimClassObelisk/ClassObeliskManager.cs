/*
 * Builds perk description text from current PerkConfig values and writes it into the perk list
 * just before PerkDescriptionBuilder.Build runs, through a Harmony prefix that receives Build's
 * second argument. Refresh walks the list and replaces Description for each perk whose name
 * matches a case in TextFor. Names with no matching case keep their existing text. Pct, Num and
 * Secs format the numbers, so the descriptions follow config changes without touching the perk
 * definitions.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    // Rewrites perk descriptions with the currently configured values just before the perk
    // window builds them.
    internal static class PerkText
    {
        /// <summary>
        /// Treats its input as a fraction and keeps at most one decimal: 0.07 gives "7%", 0.015
        /// gives "1.5%", 0.12345 gives "12.3%". The decimal separator follows the current culture.
        /// </summary>
        private static string Pct(float fraction)
        {
            return (fraction * 100f).ToString("0.#") + "%";
        }

        /// <summary>
        /// A null list is ignored, null or unnamed entries are skipped, and matching entries are
        /// edited in place.
        /// </summary>
        internal static void Refresh(List<PerkInfo> perks)
        {
            if (perks == null)
            {
                return;
            }
            for (int i = 0; i < perks.Count; i++)
            {
                PerkInfo perk = perks[i];
                if (perk == null || string.IsNullOrEmpty(perk.Name))
                {
                    continue;
                }
                // TextFor returns null for names it does not handle, so those perks keep the
                // description they already had.
                string replacement = TextFor(perk.Name);
                if (!string.IsNullOrEmpty(replacement))
                {
                    perk.Description = replacement;
                }
            }
        }

        /// <summary>
        /// Each case builds its string from PerkConfig.Float or PerkConfig.Int calls, passing a key
        /// and an inline default. The result is returned directly, so matching is by exact,
        /// case-sensitive perk name.
        /// </summary>
        private static string TextFor(string name)
        {
            switch (name)
            {
                // Additive bonuses are stored as fractions and shown with a plus sign: 0.07 gives
                // "+7%".
                case "Practiced Aim": return "+" + Pct(PerkConfig.Float("PRACTICED_AIM_DAMAGE_BONUS", 0.07f)) + " bow and crossbow damage.";
                case "Cutthroat": return "+" + Pct(PerkConfig.Float("CUTTHROAT_DAMAGE_BONUS", 0.07f)) + " knife damage.";
                case "Bare-Knuckle Training": return "+" + Pct(PerkConfig.Float("BARE_KNUCKLE_DAMAGE_BONUS", 0.08f)) + " unarmed damage.";
                case "Bonebreaker": return "+" + Pct(PerkConfig.Float("BONEBREAKER_DAMAGE_BONUS", 0.08f)) + " blunt damage with clubs, maces, and two-handed hammers.";
                // Two values share one line: with 0.08 and 0.15 it reads "+8% axe damage in combat
                // and +15% axe damage to trees".
                case "Chopper's Training": return "+" + Pct(PerkConfig.Float("CHOPPERS_TRAINING_DAMAGE_BONUS", 0.08f)) + " axe damage in combat and +" + Pct(PerkConfig.Float("CHOPPERS_TRAINING_TREE_BONUS", 0.15f)) + " axe damage to trees, logs and stumps.";
                case "Blade Training": return "+" + Pct(PerkConfig.Float("BLADE_TRAINING_DAMAGE_BONUS", 0.07f)) + " sword damage.";
                case "Reach Advantage": return "+" + Pct(PerkConfig.Float("REACH_ADVANTAGE_DAMAGE_BONUS", 0.08f)) + " damage with spears and polearms.";
                case "Forbidden Knowledge": return "+" + Pct(PerkConfig.Float("FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", 0.07f)) + " blood magic damage and summoned creature damage.";
                case "Eitr Weave": return "+" + Pct(PerkConfig.Float("EITR_WEAVE_DAMAGE_BONUS", 0.07f)) + " elemental magic damage.";
                // The stamina cut is shown with a leading minus sign: 0.08 gives "-8%".
                case "Shield Wall": return "+" + Pct(PerkConfig.Float("SHIELD_WALL_BLOCK_POWER", 0.08f)) + " block power and -" + Pct(PerkConfig.Float("SHIELD_WALL_STAMINA_REDUCTION", 0.08f)) + " block stamina cost.";
                // Multiplier settings are shown as their increase over 1: a crouch speed
                // multiplier of 1.3 gives 1.3 - 1 = 0.3, shown as "30%".
                case "Silent Hands": return "Knife attacks and sneaking cost " + Pct(PerkConfig.Float("SILENT_HANDS_STAMINA_REDUCTION", 0.15f)) + " less stamina, and you move " + Pct(PerkConfig.Float("SILENT_HANDS_CROUCH_SPEED_MULT", 1.3f) - 1f) + " faster while crouched (still slower than walking).";
                case "Light on Your Feet": return "Unarmed attacks and jumping while unarmed cost " + Pct(PerkConfig.Float("LIGHT_ON_FEET_STAMINA_REDUCTION", 0.10f)) + " less stamina.";
                case "Blood Feast": return "Food grants " + Pct(PerkConfig.Float("BLOOD_FEAST_FOOD_HEALTH_BONUS", 0.15f)) + " more health and its regeneration is increased by " + Pct(PerkConfig.Float("BLOOD_FEAST_REGEN_BONUS", 0.15f)) + ".";
                // The attack speed multiplier follows the same pattern (1.15 gives "+15%"). The
                // duration is formatted with "0.#" and a literal "s" rather than through Secs.
                case "Dancing Steel": return "+" + Pct(PerkConfig.Float("DANCING_STEEL_ATTACK_SPEED", 1.15f) - 1f) + " sword attack speed, and parrying adds +" + Pct(PerkConfig.Float("DANCING_STEEL_PARRY_DAMAGE", 0.10f)) + " sword damage for " + PerkConfig.Float("DANCING_STEEL_PARRY_DURATION", 5f).ToString("0.#") + "s.";
                case "Magic Shot": return Pct(PerkConfig.Float("MAGIC_SHOT_REFUND_CHANCE", 0.15f)) + " chance to not consume arrows or bolts.";
                case "Arcane Nourishment": return "Eitr granted by food is increased by " + Pct(PerkConfig.Float("ARCANE_NOURISHMENT_FOOD_EITR_BONUS", 0.15f)) + ".";
                case "Woodsman's Carry": return "Axes weigh " + Pct(PerkConfig.Float("WOODSMANS_CARRY_WEIGHT_REDUCTION", 0.2f)) + " less and no longer slow you while equipped. Any wood you haul feels " + Pct(PerkConfig.Float("WOODSMANS_CARRY_WOOD_REDUCTION", 0.25f)) + " lighter to a woodsman's muscles.";
                case "Colossus": return "Blunt weapons weigh " + Pct(PerkConfig.Float("COLOSSUS_WEIGHT_REDUCTION", 0.5f)) + " less and impose no movement speed penalties.";
                case "Duelist's Balance": return "Sword stamina costs are reduced by " + Pct(PerkConfig.Float("DUELIST_STAMINA_REDUCTION", 0.10f)) + ", and swords impose no movement speed penalties.";
                // Combat Rhythm falls through to the Arrow Slinger case, so both names get the
                // same text.
                case "Combat Rhythm":
                case "Arrow Slinger": return "Bow hits: " + Pct(PerkConfig.Float("COMBAT_RHYTHM_REDUCTION", 0.25f)) + " faster draw for " + Secs(PerkConfig.Float("COMBAT_RHYTHM_DURATION", 6f)) + ". Crossbow hits: faster reload for " + Secs(PerkConfig.Float("QUICK_CRANK_DURATION", 10f)) + ".";
                // The Shadow Veil duration comes from ShadowVeil.DurationFor for the local player;
                // every other value here comes from config. The speed bonus is shown as a factor
                // through Num, so 1.2 reads "x1.2".
                case "Assassination": return "+" + Pct(PerkConfig.Float("ASSASSINATION_DAMAGE_BONUS", 0.5f)) + " damage on unaware targets, then attack speed x" + Num(PerkConfig.Float("ASSASSINATION_SPEED_BONUS", 1.2f)) + " for " + Secs(PerkConfig.Float("ASSASSINATION_SPEED_DURATION", 5f)) + ". Shadow Veil: dodging turns you invisible for " + Secs(ShadowVeil.DurationFor(Player.m_localPlayer)) + " (any weapon, " + Secs(PerkConfig.Float("SHADOW_VEIL_COOLDOWN", 20f)) + " cooldown); enemies lose track of you and your first melee hit is a sneak attack at half the weapon's bonus.";
                case "One-Two Combo": return "Every third unarmed hit deals +" + Pct(PerkConfig.Float("ONE_TWO_COMBO_DAMAGE_BONUS", 0.5f)) + " damage and restores " + Pct(PerkConfig.Float("ONE_TWO_COMBO_STAMINA_RESTORE", 0.05f)) + " stamina; the chain resets after " + Secs(PerkConfig.Float("ONE_TWO_COMBO_RESET_WINDOW", 4f)) + ".";
                case "Perfect Guard": return "A timed block empowers the next hit with +" + Pct(PerkConfig.Float("PERFECT_GUARD_STAGGER_BONUS", 0.20f)) + " stagger and refunds " + Num(PerkConfig.Float("PERFECT_GUARD_STAMINA_RESTORE", 8f)) + " stamina.";
                case "Cold Snap": return "Hits release a shockwave for " + Pct(PerkConfig.Float("COLD_SNAP_1H_LIGHT", 0.10f)) + " (one-handed) or " + Pct(PerkConfig.Float("COLD_SNAP_2H_HEAVY", 0.50f)) + " (two-handed) damage within " + Num(PerkConfig.Float("COLD_SNAP_RADIUS", 3f)) + " m.";
                // The stack cap comes from PerkConfig.Int and goes through Num, so 15 reads "15".
                // The per-stack bonuses use Pct, so 0.015 reads "+1.5%".
                case "Rending Rhythm": return "Axe hits build up to " + Num(PerkConfig.Int("RENDING_RHYTHM_MAX_STACKS", 15)) + " stacks: each stack grants +" + Pct(PerkConfig.Float("RENDING_RHYTHM_PER_STACK", 0.015f)) + " damage and +" + Pct(PerkConfig.Float("RENDING_RHYTHM_SPEED_PER_STACK", 0.015f)) + " axe attack speed. Normal attacks add 1 stack, secondary attacks add 2. Stacks last " + Secs(PerkConfig.Float("RENDING_RHYTHM_DURATION", 8f)) + " and every hit refreshes them.";
                case "Spear Storm": return "Spear hits stack +" + Pct(PerkConfig.Float("SPEAR_STORM_PER_STACK", 0.03f)) + " attack speed, stacking; polearm hits stack stagger damage instead. Each stack lasts " + PerkConfig.Float("SPEAR_STORM_DURATION", 5f).ToString("0.#") + "s.";
                case "Riposte Training": return "Parry, then strike within " + Secs(PerkConfig.Float("RIPOSTE_DURATION", 2f)) + ". One-handed sword: your next hit (any attack) deals +" + Pct(PerkConfig.Float("RIPOSTE_1H_DAMAGE", 0.30f)) + " damage. Two-handed sword: only your next special attack (middle mouse) counts, for +" + Pct(PerkConfig.Float("RIPOSTE_2H_DAMAGE", 0.50f)) + " damage and +" + Pct(PerkConfig.Float("RIPOSTE_2H_STAGGER", 0.25f)) + " stagger.";
                case "Arcane Surge": return "Dealing elemental magic damage grants +" + Pct(PerkConfig.Float("ARCANE_SURGE_REGEN_BONUS", 0.25f)) + " Eitr regeneration for " + Secs(PerkConfig.Float("ARCANE_SURGE_DURATION", 6f)) + ". Additional elemental magic damage refreshes the duration.";
                case "Blood Pact": return "Sacrificing health grants +" + Pct(PerkConfig.Float("BLOOD_PACT_BONUS", 0.2f)) + " blood magic and summon damage for " + Secs(PerkConfig.Float("BLOOD_PACT_DURATION", 8f)) + ".";
                // The 10th/5th hit counts and the +200% here are part of the literal text; only
                // the shock percentage and duration come from config.
                case "Storm Fletching": return "Hits Shock the target: it takes " + Pct(PerkConfig.Float("STORM_FLETCHING_LIGHTNING_PERCENT", 0.12f)) + " more damage for " + Secs(PerkConfig.Float("SHOCKED_DURATION", 5f)) + ". Every 10th bow / 5th crossbow hit strikes for +200% weapon damage.";
                // The stack cap is computed from the local player's Assassin rank through
                // ClassStarManager rather than read from config.
                case "Venom Coating": return "Poisons on hit with up to " + Num(ClassStarManager.VenomStackCap(ClassStarManager.GetRank(Player.m_localPlayer, "Assassin", "Assassin|40"))) + " poison stack(s).";
                case "Iron Fist": return "Unarmed hits add " + Pct(PerkConfig.Float("IRON_FIST_SPIRIT_PERCENT", 0.10f)) + " spirit damage.";
                case "Thorns": return "Blocked hits return " + Pct(PerkConfig.Float("THORNS_PIERCE_PERCENT", 0.2f)) + " of the blocked damage as pierce.";
                // The freeze threshold is read as a float, truncated to an int and raised to at
                // least 1: 5.7 shows as 5 and 0.4 as 1. A shatter bonus of 1 shows as "+100%".
                case "Cold Steel": return "Club hits add a Frost stack; other frost hits (the ice staff) add half a stack. Each Frost stack slows the target by " + Pct(PerkConfig.Float("COLD_STEEL_SLOW_PER_STACK", 0.04f)) + ". " + Num(Mathf.Max(1, (int)PerkConfig.Float("COLD_STEEL_MAX_STACKS", 5f))) + " stacks freeze it for " + Secs(PerkConfig.Float("COLD_STEEL_FREEZE_DURATION", 3f)) + " (bosses " + Secs(PerkConfig.Float("COLD_STEEL_BOSS_FREEZE_DURATION", 1f)) + ", once per " + Secs(PerkConfig.Float("COLD_STEEL_BOSS_FREEZE_COOLDOWN", 10f)) + "); the next blunt hit shatters it for +" + Pct(PerkConfig.Float("COLD_STEEL_SHATTER_BONUS", 1f)) + " damage. The slow lingers " + Secs(PerkConfig.Float("COLD_STEEL_SLOW_LINGER", 2.5f)) + " after the ice breaks.";
                case "Hemorrhage": return "Slashing and piercing hits open bleeding wounds: each stack bleeds " + Pct(PerkConfig.Float("HEMORRHAGE_PERCENT", 0.01f)) + " of the hit every second for " + Secs(PerkConfig.Float("HEMORRHAGE_DURATION", 5f)) + ". Up to " + Num(PerkConfig.Int("HEMORRHAGE_MAX_STACKS", 15)) + " stacks; a two-handed slashing weapon adds " + Num(PerkConfig.Int("HEMORRHAGE_STACKS_PER_HEAVY_HIT", 3)) + " per hit. Bloodless foes do not bleed.";
                // Reads two PerkConfig fields directly instead of by key. The discharge multiplier
                // goes through Pct, so 2 would read "+200%".
                case "Stormpoint": return "Hits Shock the target: it takes " + Pct(PerkConfig.Float("STORMPOINT_LIGHTNING_PERCENT", 0.12f)) + " more damage for " + Secs(PerkConfig.Float("SHOCKED_DURATION", 5f)) + ". Every " + Num(PerkConfig.ELECTRIFIED_STACKS_TO_DISCHARGE_v) + "th hit strikes for +" + Pct(PerkConfig.ELECTRIFIED_DISCHARGE_MULTIPLIER_v) + " weapon damage.";
                case "Searing Edge": return "Hits add " + Pct(PerkConfig.Float("SEARING_EDGE_FIRE_PERCENT", 0.12f)) + " fire damage.";
                // An eitr multiplier is shown as the saving: 0.9 gives 1 - 0.9 = 0.1, shown as
                // "10%" lower.
                case "Dark Efficiency": return "Blood magic eitr costs are " + Pct(1f - PerkConfig.Float("DARK_EFFICIENCY_EITR_MULT", 0.9f)) + " lower. Health sacrifice costs are unchanged.";
                case "Arcane Efficiency": return "Elemental magic eitr costs are " + Pct(1f - PerkConfig.Float("ARCANE_EFFICIENCY_EITR_MULT", 0.9f)) + " lower.";
                case "Deadeye": return "+" + Pct(PerkConfig.Float("DEADEYE_DAMAGE_BONUS", 0.15f)) + " bow damage, and a further +" + Pct(PerkConfig.Float("DEADEYE_RANGE_BONUS", 0.10f)) + " on hits past " + Num(PerkConfig.Float("DEADEYE_RANGE_THRESHOLD", 25f)) + " m.";
                case "Twist the Knife": return "+" + Pct(PerkConfig.Float("TWIST_KNIFE_DAMAGE_BONUS", 0.15f)) + " damage against poisoned targets and " + Pct(PerkConfig.Float("TWIST_KNIFE_DAMAGE_REDUCTION", 0.10f)) + " less incoming damage.";
                // The attack speed here is shown as a factor through Num (1.2 reads "x1.2"), while
                // Dancing Steel shows its multiplier as a percentage increase.
                case "Rage": return "After 10 landed unarmed hits, enter Rage: attack speed x" + Num(PerkConfig.Float("RAGE_ATTACK_SPEED", 1.2f)) + " and +" + Pct(PerkConfig.Float("RAGE_DAMAGE_BONUS", 0.10f)) + " unarmed damage for " + Secs(PerkConfig.Float("RAGE_DURATION", 10f)) + ", then " + Secs(PerkConfig.Float("RAGE_COOLDOWN", 20f)) + " cooldown.";
                // Every value in this line goes through Num or Secs, so 200 reads "200", 2.5 reads
                // "x2.5" and 10 reads "10s".
                case "Reverb!": return "Blocking " + Num(PerkConfig.Float("REVERB_DAMAGE_THRESHOLD", 200f)) + " damage charges a shockwave: " + Num(PerkConfig.Float("REVERB_SHOCKWAVE_DAMAGE", 200f)) + " blunt damage in a " + Num(PerkConfig.Float("REVERB_ARC", 45f)) + " degree cone, " + Num(PerkConfig.Float("REVERB_RANGE", 10f)) + " m ahead, x" + Num(PerkConfig.Float("REVERB_STAGGER_MULTIPLIER", 2.5f)) + " stagger, " + Secs(PerkConfig.Float("REVERB_COOLDOWN", 10f)) + " cooldown.";
                case "Archmage": return "Dealing elemental damage of one affinity triggers its matching aura for " + Secs(PerkConfig.Float("ARCHMAGE_AURA_DURATION", 20f)) + ".";
                case "Execute": return "+" + Pct(PerkConfig.Float("EXECUTE_DAMAGE_BONUS", 0.15f)) + " axe damage, and a further +" + Pct(PerkConfig.Float("EXECUTE_LOW_HEALTH_BONUS", 0.10f)) + " against enemies below " + Pct(PerkConfig.Float("EXECUTE_THRESHOLD", 0.40f)) + " health.";
                case "Earthshaker": return "+" + Pct(PerkConfig.Float("EARTHSHAKER_DAMAGE_BONUS", 0.15f)) + " blunt damage, and attack speed x" + Num(PerkConfig.Float("EARTHSHAKER_ATTACK_SPEED", 1.10f)) + " for " + Secs(PerkConfig.Float("EARTHSHAKER_DURATION", 5f)) + ".";
                // The leading "+15%" is literal text. The throw speed uses the same
                // SPEAR_MASTERY_VELOCITY key and default as SpearMasteryPatch, shown as its
                // increase over 1.
                case "Impaling Momentum": return "+15% damage with spears and polearms, plus +" + Pct(PerkConfig.Float("IMPALING_MOMENTUM_BONUS", 0.10f)) + " damage on throws past " + Num(PerkConfig.Float("IMPALING_MOMENTUM_THROW_DISTANCE", 15f)) + "m, and polearm specials. Throws fly " + Pct(PerkConfig.Float("SPEAR_MASTERY_VELOCITY", 1.15f) - 1f) + " faster.";
                // The charge count comes from PerkConfig.Int; the heal cap is a flat number per
                // second through Num, not a percentage.
                case "Sanguine Reclamation": return "Every " + Num(PerkConfig.Int("BLOODWELL_THRESHOLD", 4)) + " Bloodwell charges (health-sacrificing blood magic casts) start it for " + Secs(PerkConfig.Float("SANGUINE_RECLAMATION_DURATION", 20f)) + ": blood magic and summon damage heals you for " + Pct(PerkConfig.Float("SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", 0.05f)) + " of the damage dealt, at most " + Num(PerkConfig.Float("SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", 5f)) + " health per second.";
                // Unmatched names return null, which Refresh treats as "leave unchanged".
                default: return null;
            }
        }

        /// <summary>
        /// Keeps up to two decimals and drops trailing zeros: 2.5 gives "2.5", 1.2 gives "1.2", 10
        /// gives "10". The decimal separator follows the current culture.
        /// </summary>
        private static string Num(float value)
        {
            return value.ToString("0.##");
        }

        /// <summary>
        /// Appends "s" to Num, so 6 gives "6s" and 2.5 gives "2.5s".
        /// </summary>
        private static string Secs(float value)
        {
            return Num(value) + "s";
        }
    }

    [HarmonyPatch(typeof(PerkDescriptionBuilder), "Build")]
    internal static class PerkDescriptionRefreshPatch
    {
        [HarmonyPrefix]
        private static void Prefix(List<PerkInfo> __1)
        {
            PerkText.Refresh(__1);
        }
    }
}
