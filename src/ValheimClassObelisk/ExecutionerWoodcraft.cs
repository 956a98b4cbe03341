/*
 * Adds two Executioner woodcutting perks. Harmony prefixes on the tree, log and destructible
 * Damage methods raise chop damage for axe users who have perk 10. WoodReduction gives wood items
 * a weight cut between 0 and 1 when the player has perk 20. IsWood decides which items count as
 * wood by the exact name of their drop prefab. Debug reports the configured values alongside the
 * player's current wood weight.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    [HarmonyPatch]
    internal static class ExecutionerWoodcraft
    {
        /// <summary>
        /// Ordinal comparison, so names must match exactly, case included.
        /// </summary>
        private static readonly HashSet<string> WoodPrefabs = new HashSet<string>(new[] {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood"
        }, System.StringComparer.Ordinal);

        public static bool IsWood(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && WoodPrefabs.Contains(item.m_dropPrefab.name);
        }

        public static float WoodReduction(Player player)
        {
            if (player == null || !ExecutionerPerkManager.HasExecutionerPerk(player, 20))
            {
                return 0f;
            }
            // Clamped so a config value can't leave 0..1; e.g. 1.5 gives 1.
            return Mathf.Clamp01(PerkConfig.Float("WOODSMANS_CARRY_WOOD_REDUCTION", 0.25f));
        }

        /// <summary>
        /// The prefixes return void, so the original Damage always runs, using the hit as changed
        /// here; Harmony binds the hit argument by its parameter name.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        [HarmonyPrefix]
        private static void TreeBase_Damage(HitData hit) { ApplyTreeBonus(hit); }

        [HarmonyPatch(typeof(TreeLog), "Damage")]
        [HarmonyPrefix]
        private static void TreeLog_Damage(HitData hit) { ApplyTreeBonus(hit); }

        [HarmonyPatch(typeof(Destructible), "Damage")]
        [HarmonyPrefix]
        private static void Destructible_Damage(HitData hit) { ApplyTreeBonus(hit); }

        private static void ApplyTreeBonus(HitData hit)
        {
            try
            {
                // Hits with no chop part, such as pure blunt or pierce damage, get no bonus.
                if (hit == null || hit.m_damage.m_chop <= 0f)
                {
                    return;
                }

                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || !ExecutionerPerkManager.HasExecutionerPerk(attacker, 10)
                    || !ClassCombatManager.IsAxeWeapon(attacker.GetCurrentWeapon()))
                {
                    return;
                }

                // e.g. chop 40 with a bonus of 0.15 becomes 46; other damage types are left as
                // they were.
                hit.m_damage.m_chop *= 1f + PerkConfig.Float("CHOPPERS_TRAINING_TREE_BONUS", 0.15f);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[Executioner] tree damage bonus failed: " + ex.Message);
            }
        }

        public static string Debug()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            float carriedWood = 0f;
            float nominalWood = 0f;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (IsWood(item))
                {
                    // GetWeight is summed against shared weight times stack, so the two totals
                    // differ only when GetWeight reports something else for wood.
                    carriedWood += item.GetWeight(-1);
                    nominalWood += item.m_shared.m_weight * item.m_stack;
                }
            }
            return "tree bonus +" + (PerkConfig.Float("CHOPPERS_TRAINING_TREE_BONUS", 0.15f) * 100f).ToString("0.#") + "% | combat +" + (PerkConfig.Float("CHOPPERS_TRAINING_DAMAGE_BONUS", 0.08f) * 100f).ToString("0.#") + "% | axe weight -" + (PerkConfig.Float("WOODSMANS_CARRY_WEIGHT_REDUCTION", 0.2f) * 100f).ToString("0.#") + "% | wood weight -" + (WoodReduction(player) * 100f).ToString("0.#") + "% carried wood " + carriedWood.ToString("0.#") + "/" + nominalWood.ToString("0.#") + " | inventory total " + player.GetInventory().GetTotalWeight().ToString("0.#");
        }
    }
}
