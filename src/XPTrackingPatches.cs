using HarmonyLib;
using Jotunn;

/// <summary>
/// Harmony patches for tracking XP when damaging creatures
/// Both direct player damage and minion damage award XP
/// </summary>
[HarmonyPatch]
public static class XPTrackingPatches
{
    /// <summary>
    /// Detect player dealing damage to creatures OR commanded minions dealing damage
    /// Award XP to the player's active classes
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPostfix]
    public static void Character_RPC_Damage_Postfix(Character __instance, long sender, HitData hit)
    {
        try
        {
            // Only process on the machine that owns the target (damage applied here)
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // Returning on non-owners means a hit is tracked only where the target's owner runs
            // this patch.
            if (view == null || !view.IsOwner())
                return;

            // Only track if there's actual damage
            if (hit.GetTotalDamage() <= 0)
                return;

            // Check if attacker is a player (direct damage)
            Character attacker = hit.GetAttacker();
            // A null attacker (for example, environmental damage) also yields null here and falls
            // through both branches.
            Player attackerPlayer = attacker is Player ? attacker as Player : null;

            // Only creature targets count, so player-versus-player damage never grants XP.
            if (attackerPlayer != null && __instance != null && !(__instance is Player))
            {
                // Direct player damage to creature
                Skills.SkillType hitSkill = hit.m_skill;

                // Get attacker's active classes
                PlayerClassData attackerData = PlayerClassManager.GetPlayerData(attackerPlayer);
                if (attackerData == null || attackerData.activeClasses.Count == 0)
                    return;

                // Every active class whose categories accept the skill is credited with the full
                // damage, so one hit can feed several classes.
                foreach (var className in attackerData.activeClasses)
                {
                    // Check if the weapon used falls under the class's preferred categories
                    if (!ClassCombatManager.IsSkillAppropriateForClass(hitSkill, className))
                        continue; // Skip this class if weapon doesn't match

                    // Track damage and potential XP for this class
                    ClassXPManager.TrackDamageToCreature(__instance, attackerPlayer,
                        hit.GetTotalDamage(), className);
                }
            }
            else if (attacker != null && !(attacker is Player) && __instance != null && !(__instance is Player))
            {
                // Minion/summon dealing damage - check if it's commanded by a player
                Player commandingPlayer = ClassCombatManager.GetCommandingPlayer(attacker);
                if (commandingPlayer == null)
                    return; // Uncommanded creature damaged this, no XP

                // Get the skill from the commanded summon
                Skills.SkillType summonSkill = ClassCombatManager.GetCommandedSummonSkill(attacker);

                // Get commanding player's active classes
                PlayerClassData playerData = PlayerClassManager.GetPlayerData(commandingPlayer);
                // Unlike the direct branch, an empty class list is not checked here; the loop then
                // simply credits nothing.
                if (playerData == null || summonSkill == Skills.SkillType.None)
                    return; // No player data or no valid skill found

                // Award XP to appropriate class for minion damage
                foreach (var className in playerData.activeClasses)
                {
                    // Check if the minion's skill falls under the class's preferred categories
                    if (!ClassCombatManager.IsSkillAppropriateForClass(summonSkill, className))
                        continue; // Skip this class if skill doesn't match

                    // Track damage and potential XP for this class
                    ClassXPManager.TrackDamageToCreature(__instance, commandingPlayer,
                        hit.GetTotalDamage(), className);
                }
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions are logged and swallowed so a failure here never escapes into the game's
            // damage handling.
            Logger.LogError($"Error in Character_RPC_Damage_Postfix (XP): {ex.Message}");
        }
    }

    /// <summary>
    /// When a creature dies, check if the last hit was by a player
    /// Award kill bonus XP
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPrefix]
    public static void Character_OnDeath_Prefix(Character __instance,
        out (string className, float maxHealth) __state)
    {
        // Initialize return value
        __state = (null, 0f);

        // Player deaths get no kill bonus.
        if (__instance == null || __instance is Player)
            return;

        // Take the kill credit for this creature
        string credited = ClassXPManager.TakeKillCredit(__instance);
        // Harmony hands __state to the matching postfix. A null or empty credit leaves it as
        // (null, 0), which the postfix treats as no bonus.
        if (!string.IsNullOrEmpty(credited))
        {
            // Capture data synchronously BEFORE creature is destroyed
            __state = (credited, __instance.GetMaxHealth());
        }
    }

    /// <summary>
    /// Postfix to award kill bonus after creature dies
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPostfix]
    public static void Character_OnDeath_Postfix(Character __instance, (string className, float maxHealth) __state)
    {
        try
        {
            // Award kill bonus if we captured data in the prefix
            if (!string.IsNullOrEmpty(__state.className))
            {
                // The kill bonus is granted only to the single class credited in the prefix, not
                // to every active class.
                ClassXPManager.AwardKillBonusXP(__instance, __state.className, __state.maxHealth);
            }
        }
        catch (System.Exception ex)
        {
            // Same policy as the damage patch: log and swallow rather than break death handling.
            Logger.LogError($"Error in Character_OnDeath_Postfix (XP): {ex.Message}");
        }
    }
}
