/*
 * Shows and clears HUD status icons for Executioner perks by putting named SE_Stats effects on a
 * character's SEMan. Each public Show method builds an icon name and a label from its counts and
 * passes them to Show. Show either patches the effect already on the character or fills a cached
 * template for that name and adds it. Effects are keyed by the stable hash of their fixed name, so
 * repeated calls refresh one icon instead of adding another, and the Hide methods remove by that
 * same hash. Failures are caught and logged as warnings, so a display problem does not propagate
 * into the calling code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk
{
    internal static class ExecutionerBuffVisibility
    {
        private const string RendingEffect = "SE_RendingRhythm";
        private const string BleedEffect = "SE_Hemorrhage";
        private const string ComboEffect = "SE_OneTwoCombo";
        private const string RageChargeEffect = "SE_RageCharge";
        /// <summary>
        /// One reusable template per effect name, created on first use; its fields are overwritten
        /// on every add, so it carries nothing over from earlier calls.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Templates = new Dictionary<string, SE_Stats>();

        public static void ShowRageCharge(Character player, int landed, int needed, float ttl)
        {
            // The icon step is held to 1..needed, and needed itself to 1..10, so only icons 1 to
            // 10 are asked for; e.g. landed 12 with needed 15 gives step 10, and landed 0 gives
            // step 1.
            int steps = Mathf.Clamp(landed, 1, Mathf.Clamp(needed, 1, 10));
            Show(player, RageChargeEffect, "Rage", "perk_rage_" + steps + "_128", landed, needed, ttl);
        }

        public static void HideRageCharge(Character player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                SEMan status = player.GetSEMan();
                if (status != null)
                {
                    // Removal uses the same stable hash of the fixed effect id that Show uses as
                    // the effect key.
                    status.RemoveStatusEffect(RageChargeEffect.GetStableHashCode(), true);
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[Rage] charge icon clear failed: " + ex.Message);
            }
        }

        public static void ShowRendingRhythm(Character target, int stacks, int maxStacks, float ttl)
        {
            // Stacks only pick the icon, clamped to 1..15; the tooltip still shows the raw
            // stacks/maxStacks.
            Show(target, RendingEffect, "Rending Rhythm",
                "perk_rending_rhythm_" + Mathf.Clamp(stacks, 1, 15) + "_128", stacks, maxStacks, ttl);
        }

        public static void ShowBleeding(Character target, float totalDamage, float ttl)
        {
            string label = "Bleeding: " + totalDamage.ToString("0") + " slash damage over " + ttl.ToString("0.#") + "s";
            // Count and max of 1 keep the tooltip to the label alone, since Show only adds the
            // counter suffix when max exceeds 1.
            Show(target, BleedEffect, label, "perk_hemorrhage_128", 1, 1, ttl);
        }

        public static void ShowCombo(Character player, int count, int max, float ttl)
        {
            Show(player, ComboEffect, "One-Two Combo", "perk_one_two_combo_" + Mathf.Clamp(count, 1, 2) + "_128",
                count, max, ttl);
        }

        public static void HideCombo(Character player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                SEMan status = player.GetSEMan();
                if (status != null)
                {
                    status.RemoveStatusEffect(ComboEffect.GetStableHashCode(), true);
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[Combo] counter clear failed: " + ex.Message);
            }
        }

        public static string DebugState()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            // Reports only the two effect ids, not whether either effect is active.
            return "rending=" + RendingEffect + " bleed=" + BleedEffect;
        }

        public static string DebugSelfTest()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }

            // Applies all three displays to the local player with fixed values, so icons and
            // tooltips can be checked without combat.
            ShowRendingRhythm(player, 2, 3, 8f);
            ShowBleeding(player, 42f, 5f);
            ShowCombo(player, 2, 3, 8f);
            return "applied to self: rending 2/3, bleeding 42, one-two combo 2/3";
        }

        // The display name lives on a cached SE_Stats template per effect; the effect
        // name stays its unique id. The live effect is patched in place when one exists.
        private static void Show(Character target, string effectName, string display, string icon, int count, int max, float ttl)
        {
            if (target == null || target.IsDead())
            {
                return;
            }

            try
            {
                SEMan status = target.GetSEMan();
                if (status == null)
                {
                    return;
                }

                int hash = effectName.GetStableHashCode();
                string baseName = display;
                // e.g. display Rage, count 3 and max 5 give the tooltip Rage 3/5.
                string tooltip = max > 1 ? display + " " + count + "/" + max : display;

                StatusEffect live = status.GetStatusEffect(hash);
                // An effect already active is updated and re-added, so its timer restarts with the
                // new ttl rather than a second copy being stacked; the icon is only replaced when
                // the sprite loads.
                if (live != null)
                {
                    live.m_ttl = ttl;
                    live.m_tooltip = tooltip;
                    live.m_name = baseName;
                    Sprite sprite = UiStone.PerkIcon(icon);
                    if (sprite != null)
                    {
                        live.m_icon = sprite;
                    }
                    status.AddStatusEffect(live, true, 0, 0f, -1);
                    return;
                }

                SE_Stats template;
                // A template destroyed by Unity compares equal to null, so it is recreated here.
                if (!Templates.TryGetValue(effectName, out template) || template == null)
                {
                    template = ScriptableObject.CreateInstance<SE_Stats>();
                    Templates[effectName] = template;
                }

                // The object name is set to the fixed effect id, so the added effect matches the
                // hash that Show and the Hide methods look up.
                template.name = effectName;
                template.m_name = baseName;
                template.m_tooltip = tooltip;
                template.m_icon = UiStone.PerkIcon(icon);
                template.m_ttl = ttl;
                status.AddStatusEffect(template, true, 0, 0f, -1);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[Executioner] buff display failed: " + ex.Message);
            }
        }
    }
}
