using System;
using System.Collections.Generic;
using HarmonyLib;
using ValheimClassObelisk.Fx;
using UnityEngine;

namespace ValheimClassObelisk.Marks;

// Wears every hit of the local player's melee swing that lands on a kept body. The blow goes
// through the game first and unchanged.
[HarmonyPatch]
internal static class BodyBlows
{
    /// <summary>
    /// These read private fields by name, so they fail if the game renames m_character or m_weapon.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackerOf =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    private static bool _swinging;
    private static bool _failed;

    // What one swing met on one body: every point where it met, wounded once from the middle.
    private sealed class Met
    {
        public KeptBody Body = null!;
        public Collider First = null!;
        public Vector3 Sum;
        public int Count;
    }
    private static readonly List<Met> Swing = new();

    // AddHitPoint is the game's own list of where a swing met something, and DoMeleeAttack is its
    // pass over that list. Only our swing and only while a body is kept.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyPrefix]
    private static void Attack_DoMeleeAttack_Prefix(Attack __instance)
    {
        Swing.Clear();
        // Decided once per swing. Hit points are gathered only while this is true.
        _swinging = KeptBody.All.Count > 0 && Player.m_localPlayer != null &&
                    AttackerOf(__instance) == Player.m_localPlayer;
    }

    // An exception in that pass must not leave the swing marked, or the next swing would be read as ours.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyFinalizer]
    private static Exception? Attack_DoMeleeAttack_Finalizer(Exception __exception)
    {
        // A finalizer runs after the postfix whether or not anything threw, so Swing is always
        // empty between swings.
        _swinging = false;
        Swing.Clear();
        return __exception;
    }

    [HarmonyPatch(typeof(Attack), "AddHitPoint")]
    [HarmonyPostfix]
    private static void Attack_AddHitPoint_Postfix(GameObject go, Collider collider, Vector3 point)
    {
        if (!_swinging || go == null) return;
        try
        {
            KeptBody? body = collider != null ? collider.GetComponentInParent<KeptBody>() : go.GetComponentInParent<KeptBody>();
            if (body == null) return;
            Met? met = null;
            foreach (Met existing in Swing)
                if (existing.Body == body) { met = existing; break; }
            // The body keeps the collider of its first hit point. Later hits only add to the
            // average.
            if (met == null) Swing.Add(met = new Met { Body = body, First = collider! });
            met.Sum += point;
            met.Count++;
        }
        catch (Exception e) { Warn(e); }  // never let a wound break the blow
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyPostfix]
    private static void Attack_DoMeleeAttack_Postfix(Attack __instance)
    {
        if (!_swinging) return;
        _swinging = false;
        try
        {
            Humanoid attacker = AttackerOf(__instance);
            ItemDrop.ItemData weapon = WeaponOf(__instance);
            if (attacker == null || weapon == null || Swing.Count == 0) return;

            HitData.DamageTypes damage = weapon.GetDamage();
            // The push uses the weapon's attack force scaled by this attack's multiplier.
            float force = weapon.m_shared.m_attackForce * __instance.m_forceMultiplier;
            Vector3 from = attacker.GetCenterPoint();
            foreach (Met met in Swing)
            {
                if (met.Body == null || met.Count == 0) continue;
                // Example: hits at (0,1,0) and (2,1,0) wound and push once, from (1,1,0).
                Vector3 point = met.Sum / met.Count;
                Vector3 direction = (point - from).normalized;
                // Wounds depend on the config setting, but the push always happens.
                if (MarksConfig.HitWounds) BodyLodge.Blow(met.Body, met.First, point, direction, damage);
                BodyPush.Knock(met.Body, met.First, point, direction, force);
            }
        }
        catch (Exception e) { Warn(e); }
    }

    private static void Warn(Exception ex)
    {
        // Only the first failure is logged.
        if (_failed) return;
        _failed = true;
        Jotunn.Logger.LogWarning("[Marks] a blow on a body left no wound: " + ex.Message);
    }
}
