// The Brawler's perks: list, level check, the One-Two Combo chain and the Rage state.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    public static class BrawlerPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Bare-Knuckle Training", "+8% unarmed damage."),
            new PerkInfo(20, "Light on Your Feet", "Unarmed attacks and jumping while unarmed cost 10% less stamina."),
            new PerkInfo(30, "One-Two Combo", "Every third unarmed hit deals +50% damage and restores 5% stamina; the chain resets after 4s."),
            new PerkInfo(40, "Iron Fist", "Unarmed hits add 10% spirit damage."),
            new PerkInfo(50, "Rage", "After 10 landed unarmed hits, enter Rage: attack speed x1.2 and +10% unarmed damage for 10s, then 20s cooldown."),
        };

        public static bool HasBrawlerPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Brawler, level);
        }

        // Landed unarmed hits that start Rage (the perk text's fixed 10).
        internal const int RageHits = 10;
        private const int ComboHits = 3;

        private sealed class Chain
        {
            public int Combo;
            public float LastHit;
            public int RageLanded;
            public float RageReadyAt;
        }

        private static readonly Dictionary<Character, Chain> Chains = new Dictionary<Character, Chain>();

        private static Chain ChainOf(Player player)
        {
            if (!Chains.TryGetValue(player, out Chain chain))
                Chains[player] = chain = new Chain();
            return chain;
        }

        /// <summary>An unarmed hit: One-Two Combo, then Iron Fist's spirit on the hit, then the Rage charge.</summary>
        internal static void OnHit(Player player, HitData hit)
        {
            if (hit.m_skill != Skills.SkillType.Unarmed)
                return;
            if (HasBrawlerPerk(player, 30))
                ComboHit(player, hit);
            if (HasBrawlerPerk(player, 40))
            {
                hit.m_damage.m_spirit += hit.GetTotalPhysicalDamage() * PerkConfig.Float("IRON_FIST_SPIRIT_PERCENT", 0.1f);
                BrawlerFx.SpiritHit(hit.m_point);
            }
            if (HasBrawlerPerk(player, 50))
                RageHit(player);
        }

        /// <summary>Counts the chain (a pause longer than the window starts it again); the third hit is the finisher.</summary>
        private static void ComboHit(Player player, HitData hit)
        {
            Chain chain = ChainOf(player);
            float window = PerkConfig.Float("ONE_TWO_COMBO_RESET_WINDOW", 4f);
            if (Time.time - chain.LastHit > window)
                chain.Combo = 0;
            chain.LastHit = Time.time;
            chain.Combo++;
            if (chain.Combo < ComboHits)
            {
                ExecutionerBuffVisibility.ShowCombo(player, chain.Combo, ComboHits, window);
                return;
            }
            chain.Combo = 0;
            hit.m_damage.Modify(1f + PerkConfig.Float("ONE_TWO_COMBO_DAMAGE_BONUS", 0.5f));
            player.AddStamina(player.GetMaxStamina() * PerkConfig.Float("ONE_TWO_COMBO_STAMINA_RESTORE", 0.05f));
            BrawlerFx.ComboFinisher(hit.m_point, hit.m_dir);
            ExecutionerBuffVisibility.HideCombo(player);
        }

        /// <summary>Outside Rage and its cooldown each landed hit charges it; the tenth starts it.</summary>
        private static void RageHit(Player player)
        {
            Chain chain = ChainOf(player);
            if (IsRageActivePublic(player) || Time.time < chain.RageReadyAt)
                return;
            chain.RageLanded++;
            if (chain.RageLanded < RageHits)
            {
                ExecutionerBuffVisibility.ShowRageCharge(player, chain.RageLanded, RageHits, 0f);
                return;
            }
            chain.RageLanded = 0;
            ExecutionerBuffVisibility.HideRageCharge(player);
            float seconds = PerkConfig.Float("RAGE_DURATION", 10f);
            chain.RageReadyAt = Time.time + seconds + PerkConfig.Float("RAGE_COOLDOWN", 20f);
            SE_Stats rage = PerkStatus.Seat(player, "SE_Rage", Loc.T("Rage"), seconds);
            if (rage != null)
                rage.m_tooltip = Loc.F("+{0}% unarmed damage, +{1}% attack speed.",
                    Mathf.RoundToInt(PerkConfig.Float("RAGE_DAMAGE_BONUS", 0.1f) * 100f),
                    Mathf.RoundToInt((PerkConfig.Float("RAGE_ATTACK_SPEED", 1.2f) - 1f) * 100f));
            BrawlerBundledFx.ShowRage(player, seconds);
        }

        /// <summary>Seconds until Rage can charge again (0 when it can).</summary>
        internal static float RageCooldownLeft(Player player)
        {
            return Chains.TryGetValue(player, out Chain chain) ? Mathf.Max(0f, chain.RageReadyAt - Time.time) : 0f;
        }

        internal static void Forget(Player player)
        {
            Chains.Remove(player);
        }

        /// <summary>True while SE_Rage is on the player.</summary>
        public static bool IsRageActivePublic(Player player)
        {
            return PerkStatus.Has(player, "SE_Rage");
        }
    }
}
