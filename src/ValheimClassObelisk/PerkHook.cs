using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Shared checks used by perk patches.
    /// </summary>
    internal static class PerkHook
    {
        // True while the selected class has reached the given perk level.
        internal static bool AtLevel(Player player, PlayerClass which, int level)
        {
            if (player == null)
            {
                return false;
            }
            try
            {
                PlayerClassData data = PlayerClassManager.GetPlayerData(player);
                // The class must be active as well as levelled, so progress in an inactive class
                // unlocks nothing. The level test is inclusive.
                return data != null && data.IsClassActive(which) && data.GetClassLevel(which) >= level;
            }
            catch (Exception)
            {
                // Any failure while reading class data counts as not reaching the level, so the
                // perk stays off.
                return false;
            }
        }

        // Skill behind the held weapon, or none when unarmed or unreadable.
        internal static Skills.SkillType HeldSkill(Player player)
        {
            // A failure reads as None, the same as an empty hand.
            try
            {
                ItemDrop.ItemData weapon = ((Humanoid)player).GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null)
                {
                    return Skills.SkillType.None;
                }
                return weapon.m_shared.m_skillType;
            }
            catch (Exception)
            {
                return Skills.SkillType.None;
            }
        }
    }
}
