// Applies the attack-speed perks to a player's animation speed while the player attacks.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;

public static class AnimationSpeedManager
{
    // Characters whose animator this sped up, so it can be put back to 1 after the attack.
    private static readonly HashSet<Character> Changed = new HashSet<Character>();

    /// <summary>Runs after each animation update (CharacterAnimEvent.CustomFixedUpdate).</summary>
    public static void ApplyIfNeeded(Character character)
    {
        Player player = character as Player;
        if (player == null)
            return;
        Animator animator = player.GetComponentInChildren<Animator>();
        // A speed of 0 is a freeze (FrostCrust); leave it alone.
        if (animator == null || animator.speed <= 0f)
            return;
        float factor = player.InAttack() ? AttackSpeed(player) : 1f;
        if (factor != 1f)
        {
            animator.speed = factor;
            Changed.Add(player);
        }
        else if (Changed.Remove(player))
        {
            animator.speed = 1f;
        }
    }

    /// <summary>The product of the attack-speed perks that apply to the held weapon.</summary>
    public static float AttackSpeed(Player player)
    {
        float factor = 1f;
        switch (PerkHook.HeldSkill(player))
        {
            case Skills.SkillType.Swords:
                if (SwordMasterPerkManager.HasSwordMasterPerk(player, 50))
                    factor *= PerkConfig.Float("DANCING_STEEL_ATTACK_SPEED", 1.15f);
                break;
            case Skills.SkillType.Unarmed:
                if (BrawlerPerkManager.HasBrawlerPerk(player, 50) && BrawlerPerkManager.IsRageActivePublic(player))
                    factor *= PerkConfig.Float("RAGE_ATTACK_SPEED", 1.2f);
                break;
            case Skills.SkillType.Knives:
                if (AssassinPerkManager.HasAssassinPerk(player, 30) && AssassinPerkManager.IsAssassinationSpeedActive(player))
                    factor *= PerkConfig.Float("ASSASSINATION_SPEED_BONUS", 1.2f);
                break;
            case Skills.SkillType.Spears:
                if (LancerPerkManager.HasLancerPerk(player, 30))
                    factor *= 1f + LancerPerkManager.GetSpearStormStacks(player) * PerkConfig.Float("SPEAR_STORM_PER_STACK", 0.03f);
                break;
            case Skills.SkillType.Clubs:
                if (CrusherPerkManager.HasCrusherPerk(player, 50) && CrusherPerkManager.IsEarthshakerActive(player))
                    factor *= PerkConfig.Float("EARTHSHAKER_ATTACK_SPEED", 1.1f);
                break;
            case Skills.SkillType.Axes:
                if (ExecutionerPerkManager.HasExecutionerPerk(player, 30))
                    factor *= 1f + ExecutionerPerkManager.GetRendingStacks(player) * PerkConfig.Float("RENDING_RHYTHM_SPEED_PER_STACK", 0.015f);
                break;
        }
        return factor;
    }
}
