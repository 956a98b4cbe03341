using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    // Joins ThrownWeapons to the game's thrown-weapon projectile: tracked at its setup, settled at
    // its hit (the game's own drop skipped once the weapon is settled), settled at the end of its
    // life, and handed back when the thrower dies or leaves. Thrown drops that come into the world
    // again (a reload, another client's copy) are dressed as they wake.
    [HarmonyPatch]
    internal static class ThrownWeaponHooks
    {
        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void Projectile_Setup_Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            try
            {
                // Only a projectile that gives its weapon back as an item is a thrown weapon.
                if (__instance == null || !__instance.m_respawnItemOnHit || item == null || !(owner is Player thrower)) return;
                ThrownWeapons.Track(__instance, thrower, item);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a thrown weapon could not be followed (it lands as in the base game): " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static void Projectile_OnHit_Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, bool ___m_didHit)
        {
            if (___m_didHit || !ThrownWeapons.IsTracked(__instance)) return;
            try
            {
                ThrownWeapons.HitPoint = hitPoint;
                ThrownWeapons.HitWater = water;
                ThrownWeapons.HitKnown = true;
                ThrownWeapons.Landed(__instance, collider != null ? collider.gameObject : null, collider, normal);
                // The weapon is settled: the game must not drop a second one.
                if (ThrownWeapons.LandedCommitted) __instance.m_spawnItem = null;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a thrown weapon's hit could not be settled: " + e.Message);
            }
            finally
            {
                ThrownWeapons.HitKnown = false;
            }
        }

        // A projectile removed from the scene before it hit ran out of time (Expired finds nothing
        // for one that already landed); a player removed from the scene has left.
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        [HarmonyPrefix]
        private static void ZNetScene_Destroy_Prefix(GameObject go)
        {
            if (go == null) return;
            try
            {
                Projectile projectile = go.GetComponent<Projectile>();
                if (projectile != null) ThrownWeapons.Expired(projectile);
                Player player = go.GetComponent<Player>();
                if (player != null) ThrownWeapons.Flush(player);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a thrown weapon could not be settled as its projectile or thrower went: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static void Character_OnDeath_Prefix(Character __instance)
        {
            try
            {
                if (__instance is Player player) ThrownWeapons.Flush(player, true);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a dying thrower's weapons could not be handed back: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void ItemDrop_Awake_Postfix(ItemDrop __instance)
        {
            try { ThrownItem.Dress(__instance); }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[Marks] a thrown drop could not be dressed: " + e.Message);
            }
        }
    }
}
