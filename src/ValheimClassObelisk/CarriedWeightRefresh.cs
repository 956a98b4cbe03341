/*
 * Runs after every Game.Update and makes the local player's inventory recompute its total weight.
 * It does this only when the player object differs from the one cached on the previous pass, or
 * when one of three weight cuts (axe, wood, blunt) has changed. The cached values live in static
 * fields shared across frames. The recompute is a reflected call to Inventory.UpdateTotalWeight.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Recomputes the local player's inventory weight whenever the axe, wood or blunt weight cuts
    /// (Woodsman's Carry, Colossus) change, or the local player changes.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Update")]
    internal static class CarriedWeightRefresh
    {
        /// <summary>
        /// Looked up once by name; if the lookup yields null, the refresh step is skipped rather
        /// than throwing.
        /// </summary>
        private static readonly MethodInfo UpdateTotalWeight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        private static Player _lastPlayer;
        /// <summary>
        /// The -1 sentinel differs from the 0 a failed perk check gives, so the first pass with a
        /// player always triggers a recompute.
        /// </summary>
        private static float _lastAxeCut = -1f;
        private static float _lastWoodCut = -1f;
        private static float _lastBluntCut = -1f;

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // Forgetting the player makes the next non-null player count as a change and
                    // get a recompute.
                    _lastPlayer = null;
                    return;
                }
                float axeCut = ExecutionerPerkManager.HasExecutionerPerk(player, 20) ? PerkConfig.WOODSMANS_CARRY_WEIGHT_REDUCTION_v : 0f;
                float woodCut = ExecutionerWoodcraft.WoodReduction(player);
                float bluntCut = CrusherPerkManager.HasCrusherPerk(player, 20) ? PerkConfig.COLOSSUS_WEIGHT_REDUCTION_v : 0f;
                // Casting to object compares references directly, bypassing Unity's overloaded
                // equality.
                if ((object)player == (object)_lastPlayer && axeCut == _lastAxeCut && woodCut == _lastWoodCut && bluntCut == _lastBluntCut)
                {
                    return;
                }
                _lastPlayer = player;
                _lastAxeCut = axeCut;
                _lastWoodCut = woodCut;
                _lastBluntCut = bluntCut;
                Inventory inventory = player.GetInventory();
                if (inventory != null && UpdateTotalWeight != null)
                {
                    UpdateTotalWeight.Invoke(inventory, null);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] carried weight refresh failed: " + ex.Message);
            }
        }
    }
}
