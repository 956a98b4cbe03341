// Joins the Sword Master's, Archer's, Assassin's, Brawler's and Lancer's perks to the game events that start them:
// the player's hit, parry, attack, jump and sneak stamina, bow draw and crossbow reload, crouch speed, the damage
// the player takes, and the player leaving.
using System;
using HarmonyLib;

namespace ValheimClassObelisk
{
    [HarmonyPatch]
    internal static class PlayPerkPatches
    {
        /// <summary>
        /// The local player's hit, after the class damage multiplier (CombatPatches) and before the
        /// Shocked amplification (Priority.Last): each class's hit perks change it here.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void Character_Damage_Prefix(Character __instance, HitData hit, out Player __state)
        {
            __state = null;
            try
            {
                if (__instance == null || hit == null || hit.m_skill == Skills.SkillType.None || ColdSnapPerk.IsSplash(hit))
                    return;
                if (!(hit.GetAttacker() is Player player) || player != Player.m_localPlayer || __instance == player)
                    return;
                __state = player;
                ItemDrop.ItemData weapon = ClassCombatManager.GetHitWeapon(player, hit);
                bool secondary = SecondaryAttack.Was(player);
                SwordMasterPerkManager.OnHit(player, hit, weapon, secondary);
                ArcherPerkManager.OnHit(player, __instance, hit);
                AssassinPerkManager.OnHit(player, __instance, hit);
                BrawlerPerkManager.OnHit(player, hit);
                LancerPerkManager.OnHit(player, __instance, hit, weapon, secondary);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Error in the hit perks: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void Character_Damage_Postfix(Character __instance, Player __state)
        {
            if (__state != null && __instance != null)
                AssassinPerkManager.AfterHit(__state, __instance);
        }

        /// <summary>Twist the Knife: the damage the local player takes is cut, on the player's own client.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Character_RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            if (hit != null && __instance is Player player && player == Player.m_localPlayer && AssassinPerkManager.HasAssassinPerk(player, 50))
                hit.m_damage.Modify(1f - PerkConfig.Float("TWIST_KNIFE_DAMAGE_REDUCTION", 0.1f));
        }

        /// <summary>A parry is a block met while the block is still inside the game's timed window.</summary>
        internal static bool IsParry(Humanoid blocker, float blockTimer)
        {
            ItemDrop.ItemData item = blocker.GetCurrentBlocker();
            return item != null && item.m_shared.m_timedBlockBonus > 1f && blockTimer >= 0f && blockTimer < blocker.m_perfectBlockInterval;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyPrefix]
        private static void Humanoid_BlockAttack_Prefix(Humanoid __instance, float ___m_blockTimer, out bool __state)
        {
            __state = IsParry(__instance, ___m_blockTimer);
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyPostfix]
        private static void Humanoid_BlockAttack_Postfix(Humanoid __instance, bool __result, bool __state)
        {
            if (__result && __state && __instance is Player player && player == Player.m_localPlayer)
                SwordMasterPerkManager.OnParry(player);
        }

        /// <summary>Duelist's Balance (swords), Silent Hands (knives), Light on Your Feet (unarmed).</summary>
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        [HarmonyPostfix]
        private static void Attack_GetAttackStamina_Postfix(ref float __result, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (!(___m_character is Player player) || ___m_weapon == null)
                return;
            switch (___m_weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    if (SwordMasterPerkManager.HasSwordMasterPerk(player, 20))
                        __result *= 1f - PerkConfig.Float("DUELIST_STAMINA_REDUCTION", 0.1f);
                    break;
                case Skills.SkillType.Knives:
                    if (AssassinPerkManager.HasAssassinPerk(player, 20))
                        __result *= 1f - PerkConfig.Float("SILENT_HANDS_STAMINA_REDUCTION", 0.15f);
                    break;
                case Skills.SkillType.Unarmed:
                    if (BrawlerPerkManager.HasBrawlerPerk(player, 20))
                        __result *= 1f - PerkConfig.Float("LIGHT_ON_FEET_STAMINA_REDUCTION", 0.1f);
                    break;
            }
        }

        /// <summary>Light on Your Feet: an unarmed jump costs less stamina (the cost is put back after the jump).</summary>
        [HarmonyPatch(typeof(Player), "Jump")]
        [HarmonyPrefix]
        private static void Player_Jump_Prefix(Player __instance, ref float ___m_jumpStaminaUsage, out float __state)
        {
            __state = ___m_jumpStaminaUsage;
            if (PerkHook.HeldSkill(__instance) == Skills.SkillType.Unarmed && BrawlerPerkManager.HasBrawlerPerk(__instance, 20))
                ___m_jumpStaminaUsage *= 1f - PerkConfig.Float("LIGHT_ON_FEET_STAMINA_REDUCTION", 0.1f);
        }

        [HarmonyPatch(typeof(Player), "Jump")]
        [HarmonyPostfix]
        private static void Player_Jump_Postfix(ref float ___m_jumpStaminaUsage, float __state)
        {
            ___m_jumpStaminaUsage = __state;
        }

        /// <summary>Silent Hands: sneaking drains less stamina (the drain is put back after the frame's sneak).</summary>
        [HarmonyPatch(typeof(Player), "UpdateSneak")]
        [HarmonyPrefix]
        private static void Player_UpdateSneak_Prefix(Player __instance, ref float ___m_sneakStaminaDrain, out float __state)
        {
            __state = ___m_sneakStaminaDrain;
            if (AssassinPerkManager.HasAssassinPerk(__instance, 20))
                ___m_sneakStaminaDrain *= 1f - PerkConfig.Float("SILENT_HANDS_STAMINA_REDUCTION", 0.15f);
        }

        [HarmonyPatch(typeof(Player), "UpdateSneak")]
        [HarmonyPostfix]
        private static void Player_UpdateSneak_Postfix(ref float ___m_sneakStaminaDrain, float __state)
        {
            ___m_sneakStaminaDrain = __state;
        }

        /// <summary>Arrow Slinger: while it holds, the bow draws faster.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawDuration))]
        [HarmonyPostfix]
        private static void Humanoid_GetAttackDrawDuration_Postfix(Humanoid __instance, ref float __result)
        {
            if (__instance is Player && PerkStatus.Has(__instance, "SE_ArrowSlinger"))
                __result *= 1f - PerkConfig.Float("COMBAT_RHYTHM_REDUCTION", 0.25f);
        }

        /// <summary>Quick Crank: while it holds, the crossbow reloads faster.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetWeaponReloadTime))]
        [HarmonyPostfix]
        private static void Humanoid_GetWeaponReloadTime_Postfix(Humanoid __instance, ref float __result)
        {
            if (__instance is Player && PerkStatus.Has(__instance, "SE_QuickCrank"))
                __result *= 1f - PerkConfig.Float("COMBAT_RHYTHM_REDUCTION", 0.25f);
        }

        /// <summary>Silent Hands: the local player's crouch speed.</summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static void Character_UpdateWalking_Prefix(Character __instance)
        {
            if (__instance is Player player && player == Player.m_localPlayer)
                player.m_crouchSpeed = AssassinPerkManager.CrouchSpeed(player);
        }

        /// <summary>A player leaving: every per-player perk record lets go of it.</summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Player_OnDestroy_Prefix(Player __instance)
        {
            ArcherElectrified.Forget(__instance);
            ShadowVeil.Forget(__instance);
            BrawlerBundledFx.Forget(__instance);
            SwordMasterPerkManager.Forget(__instance);
            AssassinPerkManager.Forget(__instance);
            BrawlerPerkManager.Forget(__instance);
            LancerPerkManager.Forget(__instance);
            BulwarkPerkManager.Forget(__instance);
            CrusherPerkManager.Forget(__instance);
            ExecutionerPerkManager.Forget(__instance);
            WarlockPerkManager.Forget(__instance);
            WizardPerkManager.Forget(__instance);
        }
    }
}
