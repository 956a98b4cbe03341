/*
 * Makes shocked creatures take extra damage for a limited time. Each non-player target gets an
 * entry with a stack count, an amplifier and an expiry time on the local clock. AddStack raises
 * the stack count up to the configured maximum, refreshes the timer through Note and sends the
 * stacks and amplifier to StatusVisuals packed into one integer level. A last-priority Damage
 * prefix multiplies every incoming hit on a live, unexpired entry by 1 plus the amplifier. Prune
 * removes expired or destroyed entries at most every 10 s.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;
using Jotunn;
using Logger = Jotunn.Logger;

namespace ValheimClassObelisk
{
    // Shocked targets take amplified damage until the debuff runs out.
    [HarmonyPatch]
    internal static class ShockedDebuff
    {
        private sealed class ShockData { public int Stacks; public float Amp; public float Until; }
        /// <summary>
        /// Expired entries can remain here until Prune runs, so lookups must go through Get rather
        /// than read this map directly.
        /// </summary>
        private static readonly Dictionary<Character, ShockData> Shocked = new Dictionary<Character, ShockData>();
        private static float _nextPrune;
        private static int _amplified;

        // The stack count and amplifier are packed into one visual level.
        public static int EncodeLevel(int stacks, float amp)
        {
            // For 3 stacks at an amplifier of 0.25, the level is 3 + 100 × 25 = 2503, which
            // DecodeLevel splits back into 3 stacks and 0.25. Stacks are clamped to 0..99 so they
            // fit the low two digits, and the amplifier to 0..9.99.
            return Mathf.Clamp(stacks, 0, 99) +
                   100 * Mathf.Clamp(Mathf.RoundToInt(amp * 100f), 0, 999);
        }

        public static void DecodeLevel(int level, out int stacks, out float amp)
        {
            stacks = level % 100;
            amp = (level / 100) / 100f;
        }

        public static void AddStack(Character target, float amp)
        {
            if (target == null || target is Player)
                return;
            // The configured maximum is floored at 1. A target with no live entry starts again at
            // 1 stack, and each call refreshes the duration and overwrites the amplifier.
            int max = Mathf.Max(1, (int)PerkConfig.SHOCKED_MAX_STACKS_v);
            ShockData current = Get(target);
            int next = current != null ? Mathf.Min(current.Stacks + 1, max) : 1;
            Note(target, next, PerkConfig.SHOCKED_DURATION_v, amp);
            StatusVisuals.Apply(target, Element.Lightning, PerkConfig.SHOCKED_DURATION_v, EncodeLevel(next, amp));
        }

        public static void Note(Character target, int stacks, float seconds, float amp)
        {
            // A zero or negative amplifier is never recorded, so such a call leaves any existing
            // entry untouched.
            if (target == null || amp <= 0f)
                return;
            if (!Shocked.TryGetValue(target, out var data))
            {
                data = new ShockData();
                Shocked[target] = data;
            }
            data.Stacks = Mathf.Max(1, stacks);
            data.Amp = amp;
            data.Until = Time.time + Mathf.Max(0.1f, seconds);
            Prune();
        }

        public static int StacksOn(Character target)
        {
            ShockData data = Get(target);
            return data != null ? data.Stacks : 0;
        }

        private static ShockData Get(Character target)
        {
            // An entry counts only if it is unexpired and its character is alive, even while it is
            // still stored in the map.
            if (target != null && Shocked.TryGetValue(target, out var data) &&
                Time.time < data.Until && !target.IsDead())
                return data;
            return null;
        }

        private static void Prune()
        {
            if (Time.time < _nextPrune)
                return;
            _nextPrune = Time.time + 10f;
            // Stale keys are collected first, because entries cannot be removed while the
            // dictionary is being enumerated. The Unity == null check also catches characters that
            // have been destroyed.
            List<Character> stale = null;
            foreach (var entry in Shocked)
                if (entry.Key == null || Time.time >= entry.Value.Until)
                    (stale ?? (stale = new List<Character>())).Add(entry.Key);
            if (stale != null)
                foreach (var c in stale)
                    Shocked.Remove(c);
        }

        [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Character_Damage_Shocked_Prefix(Character __instance, HitData hit)
        {
            try
            {
                ShockData data = Get(__instance);
                if (data == null || hit == null)
                    return;
                // Scales every damage type, so an amplifier of 0.3 turns a 100-damage hit into
                // 130.
                hit.m_damage.Modify(1f + data.Amp);
                _amplified++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[Shocked] amplify failed: " + ex.Message);
            }
        }

        public static string DebugState()
        {
            Prune();
            int n = 0;
            float amp = 0f;
            int stacks = 0;
            // The "last" stacks and amplifier reported come from whichever live entry the
            // dictionary enumerates last.
            foreach (var entry in Shocked)
            {
                if (entry.Key != null && Time.time < entry.Value.Until)
                {
                    n++;
                    amp = entry.Value.Amp;
                    stacks = entry.Value.Stacks;
                }
            }
            return "shocked targets=" + n + " (last: " + stacks + " stacks, +" +
                   Mathf.RoundToInt(amp * 100f) + "%) amplified hits=" + _amplified +
                   " max stacks=" + PerkConfig.SHOCKED_MAX_STACKS_v +
                   " duration=" + PerkConfig.SHOCKED_DURATION_v;
        }
    }
}
