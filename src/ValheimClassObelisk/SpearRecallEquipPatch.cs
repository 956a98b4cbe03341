using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// After a spear is recalled into the pack while not held, records it in the throw tracker as the
    /// last thrown spear.
    /// </summary>
    [HarmonyPatch(typeof(LancerPerkManager), "RecallSpearToPlayer")]
    internal static class SpearRecallEquipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __0, ItemDrop.ItemData __1)
        {
            try
            {
                // The first two parameters of RecallSpearToPlayer bind by position.
                // BALANCED_GRIP_AUTO_EQUIP, which defaults to on, disables the whole step when
                // turned off.
                if (__0 == null || __1 == null || !PerkConfig.Flag("BALANCED_GRIP_AUTO_EQUIP", true))
                {
                    return;
                }
                Humanoid human = __0;
                // A spear that is already in hand is not recorded.
                if (human == null || human.GetCurrentWeapon() == __1)
                {
                    return;
                }
                // Logs whether the recalled spear actually reached the pack.
                Inventory pack = human.GetInventory();
                bool inPack = pack != null && pack.ContainsItem(__1);
                ObeliskLog.Info("[ValheimWeaponClasses] spear return: recall ran, inPack=" + inPack);
                // Only a spear that actually reached the pack is recorded.
                if (!inPack)
                {
                    return;
                }
                // Name, item and time are set together so the tracker entries describe the same
                // throw.
                SpearThrowTracker.LastThrown = __1.m_shared.m_name;
                SpearThrowTracker.LastItem = __1;
                SpearThrowTracker.LastThrowAt = Time.time;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] spear auto-equip failed: " + ex.Message);
            }
        }
    }
}
