// The Lancer's perks: list, level check, the Balanced Grip recall and the Spear Storm stacks.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    public static class LancerPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Reach Advantage", "+8% damage with spears and polearms."),
            new PerkInfo(20, "Balanced Grip", "Thrown spears automatically return to the player after reaching their target, and polearms impose no movement penalties."),
            new PerkInfo(30, "Spear Storm", "Spear hits stack +3% attack speed, stacking; polearm hits stack stagger damage instead. Each stack lasts 5s."),
            new PerkInfo(40, "Stormpoint", "Hits Shock the target: it takes 12% more damage for 5s. Every 15th hit strikes for +300% weapon damage."),
            new PerkInfo(50, "Impaling Momentum", "+15% damage with spears and polearms, plus +10% damage on throws past 15m, and polearm specials. Throws fly 15% faster."),
        };

        private static readonly Dictionary<Character, Stacks> SpearStorm = new Dictionary<Character, Stacks>();

        public static bool HasLancerPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Lancer, level);
        }

        /// <summary>
        /// A spear ripped from what it struck goes back into the thrower's pack, or drops at the
        /// thrower's feet when the pack is full. Patched by name (SpearRecallEquipPatch binds
        /// __0/__1), so it must stay a single method.
        /// </summary>
        public static void RecallSpearToPlayer(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
                return;
            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.CanAddItem(item, -1) || !inventory.AddItem(item))
                ItemDrop.DropItem(item, 1, player.transform.position + player.transform.forward * 0.4f + Vector3.up * 0.5f, player.transform.rotation);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.F("{0} returns to you!", Localization.instance.Localize(item.m_shared.m_name)));
        }

        /// <summary>A spear or polearm hit adds a Spear Storm stack up to the cap and refreshes them (the hit hook calls this).</summary>
        public static void AddSpearStormStack(Player player)
        {
            if (player == null)
                return;
            int max = PerkConfig.Int("SPEAR_STORM_MAX_STACKS", 5);
            int count = Mathf.Min(max, GetSpearStormStacks(player) + 1);
            SpearStorm[player] = new Stacks { Count = count, Until = Time.time + PerkConfig.Float("SPEAR_STORM_DURATION", 5f) };
            LancerFx.SpearStorm(player, count, max);
        }

        // Stormpoint's hits toward the next discharge, per player.
        private static readonly Dictionary<Character, int> StormpointHits = new Dictionary<Character, int>();

        /// <summary>
        /// A spear or polearm hit: a Spear Storm stack (polearms: more stagger per stack), Stormpoint's
        /// shock and every Nth hit's discharge, and Impaling Momentum on long throws and polearm specials.
        /// </summary>
        internal static void OnHit(Player player, Character target, HitData hit, ItemDrop.ItemData weapon, bool secondary)
        {
            if (hit.m_skill != Skills.SkillType.Spears && hit.m_skill != Skills.SkillType.Polearms)
                return;
            bool polearm = ClassCombatManager.IsPolearmWeapon(weapon);
            if (HasLancerPerk(player, 30))
            {
                AddSpearStormStack(player);
                if (polearm)
                    hit.m_staggerMultiplier *= 1f + GetSpearStormStacks(player) * PerkConfig.Float("SPEAR_STORM_PER_STACK", 0.03f);
            }
            if (HasLancerPerk(player, 50) && (hit.m_ranged
                    ? Vector3.Distance(player.transform.position, hit.m_point) > PerkConfig.Float("IMPALING_MOMENTUM_THROW_DISTANCE", 15f)
                    : polearm && secondary))
            {
                hit.m_damage.Modify(1f + PerkConfig.Float("IMPALING_MOMENTUM_BONUS", 0.1f));
                LancerFx.Impale(hit.m_point, hit.m_dir);
            }
            if (HasLancerPerk(player, 40) && !(target is Player))
            {
                ShockedDebuff.AddStack(target, PerkConfig.Float("STORMPOINT_LIGHTNING_PERCENT", 0.12f));
                LancerFx.StormHit(hit.m_point);
                StormpointHits.TryGetValue(player, out int hits);
                if (++hits >= PerkConfig.Int("ELECTRIFIED_STACKS_TO_DISCHARGE", 15))
                {
                    hits = 0;
                    hit.m_damage.m_lightning += hit.GetTotalDamage() * PerkConfig.Float("ELECTRIFIED_DISCHARGE_MULTIPLIER", 3f);
                    LancerFx.Discharge(hit.m_point);
                }
                StormpointHits[player] = hits;
            }
        }

        internal static void Forget(Player player)
        {
            SpearStorm.Remove(player);
            StormpointHits.Remove(player);
        }

        /// <summary>The player's live Spear Storm stacks; 0 once they ran out.</summary>
        public static int GetSpearStormStacks(Player player)
        {
            if (player == null || !SpearStorm.TryGetValue(player, out Stacks stacks))
                return 0;
            return Time.time < stacks.Until ? stacks.Count : 0;
        }
    }
}
