// The Assassin's perks: list, level check, the Assassination speed buff, venom and what a knife hit starts.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class AssassinPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Cutthroat", "+7% knife damage."),
        new PerkInfo(20, "Silent Hands", "Knife attacks and sneaking cost 15% less stamina, and you move 30% faster while crouched (still slower than walking)."),
        new PerkInfo(30, "Assassination", "+50% damage on unaware targets, then attack speed x1.2 for 5s. Shadow Veil: dodging turns you invisible for 2.5s (any weapon, 20s cooldown); enemies lose track of you and your first melee hit is a sneak attack at half the weapon's bonus."),
        new PerkInfo(40, "Venom Coating", "Poisons on hit with up to 1 poison stack(s)."),
        new PerkInfo(50, "Twist the Knife", "+15% damage against poisoned targets and 10% less incoming damage."),
    };

    public static bool HasAssassinPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Assassin, level);
    }

    private const string VenomEffect = "SE_AssassinPoison";
    // No setting holds the venom's time; the venom icon's sample (UiStone) shows 8 s.
    private const float VenomSeconds = 8f;
    private static readonly Dictionary<Character, int> VenomStacks = new Dictionary<Character, int>();
    // The target the local player's last hit struck unaware, so a kill by it can be told.
    private static Character _stealthStruck;

    /// <summary>
    /// A knife hit: Assassination on an unaware target (Shadow Veil's own stealth hit aside), Twist
    /// the Knife on a poisoned one, then Venom Coating.
    /// </summary>
    internal static void OnHit(Player player, Character target, HitData hit)
    {
        _stealthStruck = null;
        if (hit.m_skill != Skills.SkillType.Knives)
            return;
        BaseAI ai = target.GetBaseAI();
        if (HasAssassinPerk(player, 30) && ai != null && !ai.IsAlerted() && !ShadowVeil.IsVeilStealthHit(target))
        {
            hit.m_damage.Modify(1f + PerkConfig.Float("ASSASSINATION_DAMAGE_BONUS", 0.5f));
            AssassinFx.StealthStrike(hit.m_point, hit.m_dir);
            _stealthStruck = target;
        }
        if (HasAssassinPerk(player, 50) && IsPoisoned(target))
        {
            hit.m_damage.Modify(1f + PerkConfig.Float("TWIST_KNIFE_DAMAGE_BONUS", 0.15f));
            AssassinFx.Twist(hit.m_point);
        }
        if (HasAssassinPerk(player, 40))
            AddVenom(player, target, hit);
    }

    /// <summary>After the hit: a target struck unaware that it killed gives the Assassination speed buff.</summary>
    internal static void AfterHit(Player player, Character target)
    {
        if (_stealthStruck == null || _stealthStruck != target || target.GetHealth() > 0f)
            return;
        _stealthStruck = null;
        float bonus = PerkConfig.Float("ASSASSINATION_SPEED_BONUS", 1.2f);
        PerkStatus.Seat(player, "SE_AssassinationSpeed", Loc.F("+{0}% knife attack speed", Mathf.RoundToInt((bonus - 1f) * 100f)),
            PerkConfig.Float("ASSASSINATION_SPEED_DURATION", 5f));
        AssassinFx.ShadowStep(player);
    }

    /// <summary>The Assassin's venom, or the game's own poison, is on the target.</summary>
    internal static bool IsPoisoned(Character target)
    {
        return PerkStatus.Has(target, VenomEffect) || (target.GetSEMan() != null && target.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
    }

    /// <summary>Venom stacks on the target, up to the cap of the player's Venom Coating rank.</summary>
    internal static int GetVenomStacks(Character target)
    {
        return PerkStatus.Has(target, VenomEffect) && VenomStacks.TryGetValue(target, out int stacks) ? stacks : 0;
    }

    private static void AddVenom(Player player, Character target, HitData hit)
    {
        int cap = ClassStarManager.VenomStackCap(ClassStarManager.GetRank(player, "Assassin", "Assassin|40"));
        int stacks = Mathf.Min(cap, GetVenomStacks(target) + 1);
        VenomStacks[target] = stacks;
        SE_Stats venom = PerkStatus.Seat(target, VenomEffect, Loc.F("Venom ({0} stacks)", stacks), VenomSeconds);
        if (venom != null)
            venom.m_tooltip = Loc.F("Taking poison damage over time. {0}/{1} stacks", stacks, cap);
        // No setting names the venom's amount: one stack poisons for the knife hit's own damage, through the game's poison.
        hit.m_damage.m_poison += stacks * hit.GetTotalDamage();
        AssassinFx.VenomHit(hit.m_point, hit.m_dir);
        StatusVisuals.Venom(target, VenomSeconds, stacks, VenomEffect.GetStableHashCode());
    }

    /// <summary>Silent Hands' crouch speed, or the game's own without the perk.</summary>
    internal static float CrouchSpeed(Player player)
    {
        float speed = PerkConfig.Float("VANILLA_BASE_CROUCH_SPEED", 2f);
        return HasAssassinPerk(player, 20) ? speed * PerkConfig.Float("SILENT_HANDS_CROUCH_SPEED_MULT", 1.3f) : speed;
    }

    internal static void Forget(Player player)
    {
        if (ReferenceEquals(_stealthStruck, player))
            _stealthStruck = null;
        VenomStacks.Remove(player);
    }

    /// <summary>The speed buff a stealth kill leaves (SE_AssassinationSpeed).</summary>
    public static bool IsAssassinationSpeedActive(Player player)
    {
        return PerkStatus.Has(player, "SE_AssassinationSpeed");
    }
}
