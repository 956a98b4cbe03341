// The Bulwark's perks: list, level check, the block hooks (Shield Wall, Perfect Guard, Thorns) and the Reverb charge.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    public static class BulwarkPerkManager
    {
        // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
        public static readonly List<PerkInfo> Perks = new List<PerkInfo>
        {
            new PerkInfo(10, "Shield Wall", "+8% block power and -8% block stamina cost."),
            new PerkInfo(20, "Shield Bearer", "Shields impose no movement speed penalties."),
            new PerkInfo(30, "Perfect Guard", "A timed block empowers the next hit with +20% stagger and refunds 8 stamina."),
            new PerkInfo(40, "Thorns", "Blocked hits return 20% of the blocked damage as pierce."),
            new PerkInfo(50, "Reverb!", "Blocking 200 damage charges a shockwave: 200 blunt damage in a 45 degree cone, 10 m ahead, x2.5 stagger, 10s cooldown."),
        };

        public static bool HasBulwarkPerk(Player player, int level)
        {
            return PerkHook.AtLevel(player, PlayerClass.Bulwark, level);
        }

        private sealed class Reverb
        {
            public float Stored;
            public float ReadyAt;
        }

        private static readonly Dictionary<Character, Reverb> Reverbs = new Dictionary<Character, Reverb>();

        internal static void Forget(Player player)
        {
            Reverbs.Remove(player);
        }

        /// <summary>
        /// A block the player made, with the damage it took off the hit: a parry refunds stamina
        /// and empowers the next hit (Perfect Guard), the attacker takes a share back as pierce
        /// (Thorns), and the blocked damage charges or releases Reverb.
        /// </summary>
        public static void OnBlock(Player player, Character attacker, float blocked, bool parry)
        {
            if (player == null)
                return;
            if (parry && HasBulwarkPerk(player, 30))
            {
                player.AddStamina(PerkConfig.Float("PERFECT_GUARD_STAMINA_RESTORE", 8f));
                SE_Stats se = PerkStatus.Seat(player, "SE_PerfectGuard", "Perfect Guard", PerkConfig.Float("PERFECT_GUARD_EMPOWER_WINDOW", 4f));
                if (se != null)
                    se.m_tooltip = string.Format("Next hit: +{0}% stagger", (PerkConfig.Float("PERFECT_GUARD_STAGGER_BONUS", 0.2f) * 100f).ToString("0.#"));
                BulwarkFx.PerfectGuard(player, attacker);
            }
            if (blocked <= 0f)
                return;
            if (HasBulwarkPerk(player, 40) && attacker != null && !attacker.IsDead())
            {
                HitData thorns = new HitData();
                thorns.m_attacker = player.GetZDOID();
                thorns.m_damage.m_pierce = blocked * PerkConfig.THORNS_PIERCE_PERCENT_v;
                thorns.m_point = attacker.GetCenterPoint();
                thorns.m_dir = (attacker.transform.position - player.transform.position).normalized;
                thorns.m_skill = Skills.SkillType.Blocking;
                attacker.Damage(thorns);
                BulwarkFx.Thorns(player, attacker);
            }
            if (HasBulwarkPerk(player, 50))
                ChargeReverb(player, blocked);
        }

        // Blocked damage builds the charge (not while cooling down); once charged, the next block
        // releases the shockwave in a cone ahead and the cooldown starts.
        private static void ChargeReverb(Player player, float blocked)
        {
            if (!Reverbs.TryGetValue(player, out Reverb reverb))
                Reverbs[player] = reverb = new Reverb();
            if (PerkStatus.Has(player, "SE_ReverbCharged"))
            {
                ReleaseReverb(player);
                reverb.Stored = 0f;
                float cooldown = PerkConfig.Float("REVERB_COOLDOWN", 10f);
                reverb.ReadyAt = Time.time + cooldown;
                PerkStatus.Seat(player, "SE_ReverbCooldown", "Reverb Cooldown", cooldown);
                return;
            }
            if (Time.time < reverb.ReadyAt)
                return;
            float threshold = PerkConfig.Float("REVERB_DAMAGE_THRESHOLD", 200f);
            reverb.Stored += blocked;
            if (reverb.Stored >= threshold)
            {
                reverb.Stored = 0f;
                ApplyReverbChargedEffect(player);
                return;
            }
            SE_Stats se = PerkStatus.Seat(player, "SE_ReverbBuildup", "Reverb", 0f);
            if (se != null)
                se.m_tooltip = string.Format("{0} / {1} blocked damage", reverb.Stored.ToString("0"), threshold.ToString("0"));
        }

        private static void ReleaseReverb(Player player)
        {
            float range = PerkConfig.Float("REVERB_RANGE", 10f);
            float arc = PerkConfig.Float("REVERB_ARC", 45f);
            Vector3 forward = player.transform.forward;
            PerkStatus.Remove(player, "SE_ReverbCharged");
            BulwarkFx.Reverb(player, forward, range, arc);
            foreach (Character target in new List<Character>(Character.GetAllCharacters()))
            {
                if (target == null || target == player || target.IsDead() || target.IsTamed() || target.IsPlayer())
                    continue;
                Vector3 to = target.transform.position - player.transform.position;
                to.y = 0f;
                if (to.magnitude > range || Vector3.Angle(forward, to) > arc / 2f)
                    continue;
                HitData hit = new HitData();
                hit.m_attacker = player.GetZDOID();
                hit.m_damage.m_blunt = PerkConfig.Float("REVERB_SHOCKWAVE_DAMAGE", 200f);
                hit.m_staggerMultiplier = PerkConfig.Float("REVERB_STAGGER_MULTIPLIER", 2.5f);
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = to.normalized;
                hit.m_skill = Skills.SkillType.Blocking;
                target.Damage(hit);
            }
        }

        private sealed class BlockState
        {
            public float Before;
            public float Drain;
            public bool Parry;
        }

        // The game's block: Shield Wall lowers its stamina drain while it runs; what it took off the
        // hit, and whether it came inside the parry window, go to OnBlock.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class BlockPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Humanoid __instance, HitData hit, float ___m_blockTimer, out BlockState __state)
            {
                __state = null;
                Player player = __instance as Player;
                if (player == null || !HasBulwarkPerk(player, 10))
                    return;
                __state = new BlockState
                {
                    Before = hit.GetTotalDamage(),
                    Drain = player.m_blockStaminaDrain,
                    Parry = PlayPerkPatches.IsParry(player, ___m_blockTimer),
                };
                player.m_blockStaminaDrain *= 1f - PerkConfig.Float("SHIELD_WALL_STAMINA_REDUCTION", 0.08f);
            }

            [HarmonyPostfix]
            private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, BlockState __state)
            {
                if (__state == null)
                    return;
                __instance.m_blockStaminaDrain = __state.Drain;
                if (__result)
                    OnBlock((Player)__instance, attacker, __state.Before - hit.GetTotalDamage(), __state.Parry);
            }
        }

        // Shield Wall: the local player's shield blocks harder.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower))]
        private static class BlockPowerPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                Player player = Player.m_localPlayer;
                if (player != null && __instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && player.IsItemEquiped(__instance)
                    && HasBulwarkPerk(player, 10))
                    __result *= 1f + PerkConfig.Float("SHIELD_WALL_BLOCK_POWER", 0.08f);
            }
        }

        // Perfect Guard: the player's next hit on a creature inside the window staggers harder (the
        // block's own Thorns and Reverb hits do not use it up).
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class EmpowerPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                Player player = hit != null ? hit.GetAttacker() as Player : null;
                if (player == null || __instance is Player || hit.m_skill == Skills.SkillType.None || hit.m_skill == Skills.SkillType.Blocking
                    || !PerkStatus.Has(player, "SE_PerfectGuard"))
                    return;
                PerkStatus.Remove(player, "SE_PerfectGuard");
                hit.m_staggerMultiplier *= 1f + PerkConfig.Float("PERFECT_GUARD_STAGGER_BONUS", 0.2f);
                BulwarkFx.EmpoweredHit(hit.m_point);
            }
        }

        // A charge held when the player dies is lost.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                Player player = __instance as Player;
                if (player == null || !PerkStatus.Has(player, "SE_ReverbCharged"))
                    return;
                PerkStatus.Remove(player, "SE_ReverbCharged");
                BulwarkFx.CancelReverbCharge(player);
            }
        }

        /// <summary>
        /// Arms Reverb: SE_ReverbCharged is seated first (held until the next block releases it),
        /// then the charged look, which watches for that effect.
        /// </summary>
        public static void ApplyReverbChargedEffect(Player player)
        {
            if (player == null)
                return;
            PerkStatus.Remove(player, "SE_ReverbBuildup");
            SE_Stats se = PerkStatus.Seat(player, "SE_ReverbCharged", "Reverb Charged", 0f);
            if (se != null)
                se.m_tooltip = "The next block releases the shockwave.";
            BulwarkFx.ReverbCharged(player);
        }
    }
}
