/*
 * Harmony prefix on Projectile.Setup that scales a spear projectile's launch velocity. It acts
 * only when the shooter is a Player who passes the Lancer perk check with 50, and uses the
 * SPEAR_MASTERY_VELOCITY multiplier.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Spear Mastery: thrown spears fly faster. The launch velocity is scaled when the projectile is set up.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class SpearMasteryPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __0, ref Vector3 __1, ItemDrop.ItemData __4)
        {
            try
            {
                if (__4 == null || __4.m_shared == null || __4.m_shared.m_skillType != Skills.SkillType.Spears)
                {
                    return;
                }
                Player shooter = __0 as Player;
                if (shooter == null || !LancerPerkManager.HasLancerPerk(shooter, 50))
                {
                    return;
                }
                float velocity = PerkConfig.Float("SPEAR_MASTERY_VELOCITY", 1.15f);
                // Multipliers that are not positive, or within 0.001 of 1, leave the velocity
                // alone; 1.15 turns (0, 0, 20) into (0, 0, 23).
                if (velocity > 0f && Mathf.Abs(velocity - 1f) > 0.001f)
                {
                    __1 = __1 * velocity;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] spear mastery failed: " + ex.Message);
            }
        }
    }
}
