/*
 * Postfix on Projectile.Setup that, for spear projectiles launched by the local player holding
 * Lancer perk 20, records the throw time, the spear's name and the item instance in static fields.
 * SpearAutoEquipPoll reads and clears these fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    // Records the local player's spear throws while Balanced Grip is
    // learned, so the thrown spear can be put back in hand later.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class SpearThrowTracker
    {
        /// <summary>
        /// Starts far in the past, so nothing counts as a recent throw before the first one.
        /// </summary>
        internal static float LastThrowAt = -100f;
        internal static string LastThrown;
        internal static ItemDrop.ItemData LastItem;

        [HarmonyPostfix]
        private static void Postfix(Character __0, ItemDrop.ItemData __4)
        {
            try
            {
                if (__4 == null || __4.m_shared == null
                    || __4.m_shared.m_skillType != Skills.SkillType.Spears)
                {
                    return;
                }
                if (!(__0 is Player player) || player == null || player != Player.m_localPlayer)
                {
                    return;
                }
                if (!LancerPerkManager.HasLancerPerk(player, 20))
                {
                    return;
                }
                LastThrowAt = Time.time;
                LastThrown = __4.m_shared.m_name;
                // The item instance itself is kept, because the poll matches it by reference.
                LastItem = __4;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValheimWeaponClasses] spear throw tracking failed: " + ex.Message);
            }
        }
    }
}
