/*
 * Hooks two postfixes onto Player.Update, and both act only for the local player. One runs the
 * per-frame header, label-colour and stamina ticks. The other polls every 0.2 s for the spear that
 * SpearThrowTracker last recorded and re-equips it once it is back in the inventory. Clearing the
 * tracker's LastThrown and LastItem signals that the spear is back in hand.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimClassObelisk
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class StarPanelTickPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            try
            {
                // Update runs for every Player instance, so the tick is restricted to the local
                // one to run once per frame.
                if (__instance != null && __instance == Player.m_localPlayer)
                {
                    StarPanel.TickHeader();
                    UiStone.RefreshClassLabelColors();
                    UiStone.TickInfiniteStamina();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so Player.Update keeps running.
                Debug.LogWarning("[ValheimWeaponClasses] star header tick failed: " + ex.Message);
            }
        }
    }

    // Every 200 ms, puts the spear last thrown under Balanced Grip back in
    // the local player's hand once it is in the inventory again, within
    // six seconds of the throw.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SpearAutoEquipPoll
    {
        /// <summary>
        /// Shared across frames. After a throw at t=10, checks run roughly at 10.2, 10.4 and so on
        /// until the window closes at 16.
        /// </summary>
        private static float _nextCheck;

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (Time.time < _nextCheck)
                {
                    return;
                }
                _nextCheck = Time.time + 0.2f;
                // Past six seconds the stale tracker fields are ignored but not cleared.
                if (SpearThrowTracker.LastThrown == null || SpearThrowTracker.LastItem == null
                    || Time.time - SpearThrowTracker.LastThrowAt > 6f)
                {
                    return;
                }
                if (!PerkConfig.Flag("BALANCED_GRIP_AUTO_EQUIP", true))
                {
                    return;
                }
                if (!LancerPerkManager.HasLancerPerk(__instance, 20))
                {
                    return;
                }
                Humanoid human = __instance;
                Inventory inv = human.GetInventory();
                if (inv == null)
                {
                    return;
                }
                // Already back in hand: then this is done.
                // Compared by identity, not type+name.
                ItemDrop.ItemData equipped = human.GetCurrentWeapon();
                // If the spear is already equipped, for example manually, the tracker is cleared
                // and nothing is equipped.
                if (equipped != null && ReferenceEquals(equipped, SpearThrowTracker.LastItem))
                {
                    SpearThrowTracker.LastThrown = null;
                    SpearThrowTracker.LastItem = null;
                    return;
                }
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData item = all[i];
                    if (item == null || item.m_shared == null
                        || !ReferenceEquals(item, SpearThrowTracker.LastItem))
                    {
                        continue;
                    }
                    // Mid-attack the poll returns without equipping; the next poll retries.
                    if (__instance.InAttack())
                    {
                        return;
                    }
                    human.EquipItem(item, true);
                    ItemDrop.ItemData afterEquip = human.GetCurrentWeapon();
                    // The tracker is cleared only if the equip actually put this spear in hand.
                    // Otherwise later polls retry until the six-second window ends.
                    if (afterEquip != null && ReferenceEquals(afterEquip, SpearThrowTracker.LastItem))
                    {
                        ObeliskLog.Info("[ValheimWeaponClasses] spear auto-equip: returned to hand");
                        SpearThrowTracker.LastThrown = null;
                        SpearThrowTracker.LastItem = null;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValheimWeaponClasses] spear auto-equip poll failed: " + ex.Message);
            }
        }
    }
}
