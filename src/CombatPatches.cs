using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;

    /// <summary>
    /// Combat patches providing class-based weapon damage bonuses,
    /// summon tracking and poison source tracking.
    /// </summary>
    [HarmonyPatch]
    public static class CombatPatches
    {
        /// <summary>
        /// Patches SpawnAbility.SetupAoe to record summons spawned by a player's weapon.
        /// </summary>
        [HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
        [HarmonyPostfix]
        static void SpawnAbility_SetupAoe_Postfix(Character owner, Character ___m_owner, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                // A non-player owner becomes null, and a missing weapon gives SkillType.None.
                ClassCombatManager.RecordSpawnedSummon(owner,
                    ___m_owner as Player, ___m_weapon?.m_shared?.m_skillType ?? Skills.SkillType.None);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"Error recording spawned summon: {ex.Message}");
            }
        }

        /// <summary>
        /// High priority runs this ahead of default-priority prefixes on RPC_Damage, before they
        /// can change the hit.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static void Character_RPC_Damage_PoisonSource_Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Record the poison source on the peer that owns the creature
                var view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                // Recorded only on the owning peer, and only for hits that carry poison.
                if (hit != null && hit.m_damage.m_poison > 0f
                    && view != null && view.IsValid() && view.IsOwner())
                    ClassCombatManager.RecordPoisonSource(__instance, hit.GetAttacker());
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"Error recording received poison source: {ex.Message}");
            }
        }

        /// <summary>
        /// Patches Character.Damage to apply class-based weapon damage multipliers.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static void Character_Damage_Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                // The Cold Snap splash is a share of a hit that already had the class bonus.
                if (hit.m_skill == Skills.SkillType.None || ValheimClassObelisk.ColdSnapPerk.IsSplash(hit))
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker is Player player)
                {
                    ItemDrop.ItemData weapon = ClassCombatManager.GetHitWeapon(player, hit);
                    float damageMultiplier = ClassCombatManager.GetClassDamageMultiplier(player, weapon);
                    
                    // Multipliers of 1 or less leave the hit unchanged, so the class bonus never
                    // lowers damage.
                    if (damageMultiplier > 1f)
                    {
                        // Apply multiplier only to damage types where the attack has base damage
                        // This respects original weapon damage type restrictions
                        hit.m_damage.m_slash *= damageMultiplier;
                        hit.m_damage.m_pierce *= damageMultiplier;
                        hit.m_damage.m_blunt *= damageMultiplier;
                        hit.m_damage.m_chop *= damageMultiplier;
                        hit.m_damage.m_fire *= damageMultiplier;
                        hit.m_damage.m_frost *= damageMultiplier;
                        hit.m_damage.m_lightning *= damageMultiplier;
                        hit.m_damage.m_poison *= damageMultiplier;
                        hit.m_damage.m_spirit *= damageMultiplier;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"Error in Character_Damage_Prefix: {ex.Message}");
            }
        }

        /// <summary>
        /// Records the attacker of any hit carrying poison damage as the poison source.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static void Character_Damage_PoisonSource_Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit.m_damage.m_poison <= 0f) return;
                Character source = hit.GetAttacker();
                if (source == null) return;
                ClassCombatManager.RecordPoisonSource(__instance, source);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"Error in Character_Damage_PoisonSource_Prefix: {ex.Message}");
            }
        }
    }
