/*
 * Implements the Magic Shot ammo refund for bow shots by players. The UseAmmo postfix records
 * which ammo item each attack spent. The FireProjectileBurst prefix and finalizer hold the attack
 * currently firing in a static field. The Projectile.Setup postfix then matches each projectile to
 * that attack and its recorded ammo. This order matters: the ammo entry must exist before the
 * burst runs, or no roll happens. A player with archer perk 20 gets one roll per ammo use to
 * receive a single copy of the spent arrow.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Extensions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ValheimClassObelisk;
using Marks = ValheimClassObelisk.Marks;
using Fx = ValheimClassObelisk.Fx;

[HarmonyPatch]
public static class ProjectilePatches
{
    // The ammo spent by each attack, held weakly so a collected attack releases its entry.
    private sealed class AmmoUse { public ItemDrop.ItemData? ammo; public bool rolled; }
    /// <summary>
    /// Keys are attacks, so an entry vanishes with its attack and needs no explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, AmmoUse> ammoUses = new();
    private static Attack? firingAttack;

    // Record which ammo the attack spent.
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    [HarmonyPostfix]
    private static void Attack_UseAmmo_Postfix(Attack __instance, bool __result, ref ItemDrop.ItemData ammoItem, Character ___m_character)
    {
        try
        {
            if (___m_character is not Player) return;
            // The old entry is removed first because ConditionalWeakTable.Add throws on an
            // existing key. This also clears a stale entry when the new use fails.
            ammoUses.Remove(__instance);
            // Only successful uses of Ammo-type items are recorded, so a failed use leaves nothing
            // to roll against.
            if (__result && ammoItem?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                ammoUses.Add(__instance, new AmmoUse { ammo = ammoItem });
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError($"Error tracking Magic Shot ammo use: {ex.Message}");
        }
    }

    // The prefix/finalizer pair keeps the attack flagged while its burst runs and lets any exception through untouched.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    [HarmonyPrefix]
    private static void Attack_FireProjectileBurst_Prefix(Attack __instance, out Attack? __state)
    {
        // The previous attack goes into __state so a nested burst restores the outer one instead
        // of clearing it.
        __state = firingAttack;
        firingAttack = __instance;
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    [HarmonyFinalizer]
    private static Exception? Attack_FireProjectileBurst_Finalizer(Attack? __state, Exception? __exception)
    {
        // A finalizer runs even when the burst throws, so firingAttack never keeps pointing at a
        // finished attack.
        firingAttack = __state;
        // Returning the incoming exception rethrows it unchanged; a null return means there was
        // none.
        return __exception;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [HarmonyPostfix]
    public static void Projectile_Setup_Postfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        try
        {
            var playerOwner = owner as Player;
            if (playerOwner == null || __instance == null)
            {
                return;
            }

            // Only the burst of the firing attack, with the ammo that attack spent.
            if (firingAttack == null || !ammoUses.TryGetValue(firingAttack, out var use) || use.rolled || !ReferenceEquals(ammo, use.ammo))
            {
                // A burst with several projectiles reaches here once per projectile. Once one has
                // rolled, use.rolled turns the rest away, so a use refunds at most one arrow.
                return;
            }

            if (!ClassCombatManager.IsBowWeapon(GetWeaponFromProjectileContext(playerOwner, __instance, item)))
            {
                return;
            }

            // Roll only once per ammo use.
            use.rolled = true;

            // The chance to reclaim the ammunition spent on this shot - 15% by default. The reclaimed arrow is a
            // copy of the spent ammo.
            if (ArcherPerkManager.HasArcherPerk(playerOwner, 20) &&
                UnityEngine.Random.Range(0f, 1f) < PerkConfig.Float("MAGIC_SHOT_REFUND_CHANCE", 0.15f))
            {
                // The clone has its stack forced to 1 and is unequipped, so the refund is one
                // loose arrow whatever the spent stack held.
                var returned = ammo.Clone();
                returned.m_stack = 1;
                returned.m_equipped = false;

                // The mark and effect only follow when the inventory accepts the copy; otherwise
                // the refund is dropped without notice.
                if (playerOwner.GetInventory().AddItem(returned))
                {
                    Marks.ArrowShots.MarkFree(__instance);
                    Fx.ArcherFx.MagicShot(__instance);
                }
            }
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError($"Error in Projectile_Setup_Postfix: {ex.Message}");
        }
    }
    
    private static ItemDrop.ItemData? GetWeaponFromProjectileContext(Player player, Projectile projectile, ItemDrop.ItemData? item)
    {
        // The item passed to Setup wins, and the fallbacks below only run when it is null.
        if (item != null)
        {
            return item;
        }

        if (player == null || projectile == null)
            return null;

        var projectileName = projectile.name.ToLower();

        // Names are lower-cased before matching. An arrow resolves to the first Bow anywhere in
        // the inventory, equipped or not.
        if (projectileName.Contains("arrow"))
        {
            return player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }

        if (projectileName.Contains("spear") || projectileName.Contains("harpoon"))
        {
            // A throwaway item that carries only a two-handed type and a name, built for the bow
            // check.
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                    m_name = "spear"
                }
            };
        }

        // With no name match, the current weapon decides.
        return player.GetCurrentWeapon();
    }
}
