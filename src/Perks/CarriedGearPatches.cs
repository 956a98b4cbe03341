// Colossus, Woodsman's Carry, Shield Bearer, Duelist's Balance and Balanced Grip: lighter blunt weapons, axes
// and wood, and no movement penalty from blunt weapons, axes, shields, swords and polearms, through the game's
// weight and movement methods.
using HarmonyLib;

namespace ValheimClassObelisk
{
    [HarmonyPatch]
    internal static class CarriedGearPatches
    {
        // Item weights are the local player's: the inventory that CarriedWeightRefresh recounts.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        [HarmonyPostfix]
        private static void ItemData_GetWeight_Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || __instance.m_shared == null || __result <= 0f)
                return;
            if (__instance.IsWeapon() && __instance.m_shared.m_skillType == Skills.SkillType.Clubs && CrusherPerkManager.HasCrusherPerk(player, 20))
                __result *= 1f - PerkConfig.COLOSSUS_WEIGHT_REDUCTION_v;
            else if (ClassCombatManager.IsAxeWeapon(__instance) && ExecutionerPerkManager.HasExecutionerPerk(player, 20))
                __result *= 1f - PerkConfig.WOODSMANS_CARRY_WEIGHT_REDUCTION_v;
            else if (ExecutionerWoodcraft.IsWood(__instance))
                __result *= 1f - ExecutionerWoodcraft.WoodReduction(player);
        }

        // The slowing modifiers of the gear a perk frees from its penalty are taken back out.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentMovementModifier))]
        [HarmonyPostfix]
        private static void Humanoid_GetEquipmentMovementModifier_Postfix(Humanoid __instance, ref float __result)
        {
            Player player = __instance as Player;
            if (player == null)
                return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item.m_shared.m_movementModifier >= 0f)
                    continue;
                bool shield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && BulwarkPerkManager.HasBulwarkPerk(player, 20);
                bool blunt = item.IsWeapon() && item.m_shared.m_skillType == Skills.SkillType.Clubs && CrusherPerkManager.HasCrusherPerk(player, 20);
                bool axe = ClassCombatManager.IsAxeWeapon(item) && ExecutionerPerkManager.HasExecutionerPerk(player, 20);
                bool sword = item.IsWeapon() && item.m_shared.m_skillType == Skills.SkillType.Swords && SwordMasterPerkManager.HasSwordMasterPerk(player, 20);
                bool polearm = ClassCombatManager.IsPolearmWeapon(item) && LancerPerkManager.HasLancerPerk(player, 20);
                if (shield || blunt || axe || sword || polearm)
                    __result -= item.m_shared.m_movementModifier;
            }
        }
    }
}
