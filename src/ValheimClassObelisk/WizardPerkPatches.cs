/*
 * Harmony postfixes apply wizard perks after the game's own methods run. The damage postfix looks
 * only at positive-damage hits on non-player characters. A player's elemental magic hit triggers
 * Arcane Surge with perk 30. Qualifying hits add to archmage damage with perk 50, and so do
 * elemental-magic hits from a summon that a perk-50 player commands. Other postfixes scale eitr
 * attack costs with perk 40 and food eitr with perk 20. Each postfix catches and logs its
 * exceptions, so a failure never propagates into the patched game method.
 */
using HarmonyLib;
using Jotunn;

namespace ValheimClassObelisk;

[HarmonyPatch]
public static class WizardPerkPatches
{
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPostfix]
    public static void Character_Damage_Wizard_Postfix(Character __instance, HitData hit)
    {
        try
        {
            // Damage to players and zero-damage hits are skipped, so only hits on creatures count.
            if (__instance == null || __instance is Player || hit.GetTotalDamage() <= 0f)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            if (player != null)
            {
                // A Blocking-skill hit counts as elemental magic only while the player holds an
                // elemental magic weapon.
                bool isElementalMagic = hit.m_skill == Skills.SkillType.ElementalMagic || (hit.m_skill == Skills.SkillType.Blocking && ClassCombatManager.IsElementalMagicWeapon(player.GetCurrentWeapon()));
                if (isElementalMagic && WizardPerkManager.HasWizardPerk(player, 30))
                {
                    WizardPerkManager.TriggerArcaneSurge(player);
                }
                // Only hits tied to a skill or carrying poison damage build toward the perk; the aura's own do not.
                if (WizardPerkManager.HasWizardPerk(player, 50) && (hit.m_skill != Skills.SkillType.None || hit.m_damage.m_poison > 0f) && !ArchmageAuraTicker.IsAuraHit(hit))
                {
                    WizardPerkManager.AccumulateArchmageDamage(player, hit);
                }
            }
            else
            {
                // With no player attacking directly, credit goes to the player commanding the
                // attacker, if any.
                Player commandingPlayer = ClassCombatManager.GetCommandingPlayer(attacker);
                if (!(commandingPlayer == null) && WizardPerkManager.HasWizardPerk(commandingPlayer, 50) && ClassCombatManager.GetCommandedSummonSkill(attacker) == Skills.SkillType.ElementalMagic)
                {
                    WizardPerkManager.AccumulateArchmageDamage(commandingPlayer, hit);
                }
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogError("Error in Character_Damage_Wizard_Postfix: " + ex.Message);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new System.Type[] { })]
    [HarmonyPostfix]
    public static void Attack_GetAttackEitr_Wizard_Postfix(ref float __result, Character ___m_character, ItemDrop.ItemData ___m_weapon)
    {
        try
        {
            // Zero or negative costs are left untouched.
            if (!(__result <= 0f))
            {
                Player player = ___m_character as Player;
                if (player != null && ClassCombatManager.IsElementalMagicWeapon(___m_weapon) && WizardPerkManager.HasWizardPerk(player, 40))
                {
                    // For example, a cost of 20 with a multiplier of 0.5 becomes 10.
                    __result *= PerkConfig.ARCANE_EFFICIENCY_EITR_MULT_v;
                }
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogError("Error in Attack_GetAttackEitr_Wizard_Postfix: " + ex.Message);
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    [HarmonyPostfix]
    public static void Player_GetTotalFoodValue_Wizard_Postfix(Player __instance, ref float eitr)
    {
        try
        {
            if (WizardPerkManager.HasWizardPerk(__instance, 20))
            {
                float bonus = PerkConfig.Float("ARCANE_NOURISHMENT_FOOD_EITR_BONUS", 0.15f);
                // A zero or negative bonus leaves eitr unchanged; with the 0.15 default, 100 eitr
                // becomes 115.
                if (bonus > 0f)
                {
                    eitr *= 1f + bonus;
                }
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogError("Error in Player_GetTotalFoodValue_Wizard_Postfix: " + ex.Message);
        }
    }
}
