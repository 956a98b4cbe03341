/*
 * Builds an Electrified charge from the player's bow and crossbow hits and releases it as bonus
 * lightning damage. TrackHit is the entry point; it reads and writes a per-player, per-weapon-type
 * counter held in a ConditionalWeakTable. It drives a single status effect that shows progress and
 * is removed when the charge discharges. A hit only continues the count if it lands within
 * WindowSeconds of the previous one of that weapon type; otherwise LiveHits reads as zero and
 * counting restarts. Forget drops a player's counters explicitly, and State reports them as a
 * debug string.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    internal static class ArcherElectrified
    {
        private const int BowHitsToDischarge = 10;
        private const int CrossbowHitsToDischarge = 5;
        private const float DischargeMultiplier = 2f;
        private const float WindowSeconds = 20f;
        private const string EffectName = "SE_ArcherElectrified";
        private static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// Keyed weakly by Player, so an entry can be collected along with its player even if
        /// Forget is never called.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerCharge> Charges = new ConditionalWeakTable<Player, PlayerCharge>();
        private static SE_Stats _template;

        internal static void Forget(Player player)
        {
            // ReferenceEquals skips Unity's overloaded null check, so a destroyed Player that is
            // still referenced is removed too.
            if (ReferenceEquals(player, null))
            {
                return;
            }
            Charges.Remove(player);
        }

        public static string State()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            Charges.TryGetValue(player, out PlayerCharge state);
            // Expired windows report 0, giving for example "archer charge bow=3/10 crossbow=0/5".
            return "archer charge bow="
                + (state?.Bow.LiveHits ?? 0) + "/" + BowHitsToDischarge
                + " crossbow=" + (state?.Crossbow.LiveHits ?? 0) + "/" + CrossbowHitsToDischarge;
        }

        public static void TrackHit(ref HitData hit, float weaponDamage)
        {
            if (!(hit.GetAttacker() is Player player) || player == null)
            {
                return;
            }
            // Any skill other than Crossbows, including Bows, counts against the bow counter.
            bool crossbow = hit.m_skill == Skills.SkillType.Crossbows;
            int needed = crossbow ? CrossbowHitsToDischarge : BowHitsToDischarge;
            PlayerCharge playerState = Charges.GetValue(player, CreateCharge);
            WeaponCharge state = crossbow ? playerState.Crossbow : playerState.Bow;
            // LiveHits is 0 once the window has lapsed. So with 9 bow hits within 20 s, the 10th
            // gives charge 10 and discharges, while the same hit 25 s later gives charge 1.
            int charge = state.LiveHits + 1;
            int discharge = charge >= needed ? 1 : 0;
            if (discharge > 0)
            {
                // Adds twice the weapon damage as lightning, for example weaponDamage 30 adds 60.
                hit.m_damage.m_lightning += weaponDamage * DischargeMultiplier;
                // After a discharge the count resets to 0. Show then returns early because charge
                // < 1, so the status effect removed by Clear stays off until the next hit.
                charge = 0;
                Clear(player);
                ArcherFx.Discharge(hit.m_point);
            }
            state.Hits = charge;
            // The window is refreshed on every hit, including a discharging one.
            state.Until = Time.time + WindowSeconds;
            Show(player, charge, crossbow ? "crossbow" : "bow", needed);
        }

        private static PlayerCharge CreateCharge(Player player)
        {
            return new PlayerCharge();
        }

        private static void Show(Player player, int charge, string weapon, int needed)
        {
            SEMan se = player.GetSEMan();
            if (se == null || charge < 1)
            {
                return;
            }
            // Clamps the displayed count and icon index to the threshold.
            int shown = charge > needed ? needed : charge;
            int hash = EffectHash;
            string tooltip = "Electrified " + shown + "/" + needed + " - the next discharge adds +200% weapon damage as lightning";
            StatusEffect existing = se.GetStatusEffect(hash);
            if (existing != null)
            {
                existing.m_ttl = WindowSeconds;
                existing.m_tooltip = tooltip;
                existing.m_icon = UiStone.PerkIcon("perk_electrified_" + weapon + "_" + shown + "_128");
                se.AddStatusEffect(existing, true, 0, 0f, -1);
                return;
            }
            if (_template == null)
            {
                // Created once and reused for every player. It is named EffectName, the same
                // string EffectHash is derived from, so a later GetStatusEffect(EffectHash) can
                // match the effect it adds.
                _template = ScriptableObject.CreateInstance<SE_Stats>();
                _template.hideFlags |= HideFlags.HideAndDontSave;
                _template.name = EffectName;
                _template.m_name = "Electrified";
            }
            SE_Stats effect = _template;
            effect.m_tooltip = tooltip;
            effect.m_ttl = WindowSeconds;
            effect.m_icon = UiStone.PerkIcon("perk_electrified_" + weapon + "_" + shown + "_128");
            se.AddStatusEffect(effect, true, 0, 0f, -1);
        }

        private static void Clear(Player player)
        {
            SEMan se = player.GetSEMan();
            if (se != null)
            {
                se.RemoveStatusEffect(EffectHash, true);
            }
        }

        private sealed class WeaponCharge
        {
            internal int Hits;
            internal float Until;
            internal int LiveHits => Time.time < Until ? Hits : 0;
        }

        private sealed class PlayerCharge
        {
            internal readonly WeaponCharge Bow = new WeaponCharge();
            internal readonly WeaponCharge Crossbow = new WeaponCharge();
        }
    }
}
