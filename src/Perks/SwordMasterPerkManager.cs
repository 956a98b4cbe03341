// The Sword Master's perks: list, level check, and the Dancing Steel parry window.
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

public static class SwordMasterPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Blade Training", "+7% sword damage."),
        new PerkInfo(20, "Duelist's Balance", "Sword stamina costs are reduced by 10%, and swords impose no movement speed penalties."),
        new PerkInfo(30, "Riposte Training", "Parry, then strike within 2s. One-handed sword: your next hit (any attack) deals +30% damage. Two-handed sword: only your next special attack (middle mouse) counts, for +50% damage and +25% stagger."),
        new PerkInfo(40, "Searing Edge", "Hits add 12% fire damage."),
        new PerkInfo(50, "Dancing Steel", "+15% sword attack speed, and parrying adds +10% sword damage for 5s."),
    };

    // When each player's Dancing Steel parry bonus runs out (Time.time).
    private static readonly Dictionary<Character, float> DancingUntil = new Dictionary<Character, float>();

    public static bool HasSwordMasterPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.SwordMaster, level);
    }

    /// <summary>A parry opens the Dancing Steel damage window (the parry hook calls this).</summary>
    public static void StartDancingSteel(Player player)
    {
        if (player == null)
            return;
        DancingUntil[player] = Time.time + PerkConfig.Float("DANCING_STEEL_PARRY_DURATION", 5f);
        SwordFx.DancingSteel(player);
    }

    private const string RiposteEffect = "SE_RiposteReady";

    /// <summary>A parry with a sword in hand readies Riposte and opens Dancing Steel (the block hook calls this).</summary>
    internal static void OnParry(Player player)
    {
        if (PerkHook.HeldSkill(player) != Skills.SkillType.Swords)
            return;
        if (HasSwordMasterPerk(player, 30))
        {
            SE_Stats riposte = PerkStatus.Seat(player, RiposteEffect, Loc.T("Riposte Ready"), PerkConfig.Float("RIPOSTE_DURATION", 2f));
            if (riposte != null)
                riposte.m_tooltip = Loc.T("Next qualifying sword attack deals bonus damage");
            SwordFx.RiposteReady(player);
        }
        if (HasSwordMasterPerk(player, 50))
            StartDancingSteel(player);
    }

    /// <summary>
    /// A sword hit: a ready Riposte strikes (one-handed: any hit; two-handed: only the secondary
    /// attack, with more stagger), and Searing Edge adds part of the hit as fire.
    /// </summary>
    internal static void OnHit(Player player, HitData hit, ItemDrop.ItemData weapon, bool secondary)
    {
        if (hit.m_skill != Skills.SkillType.Swords)
            return;
        bool twoHanded = ClassCombatManager.IsTwoHandedWeapon(weapon);
        if (HasSwordMasterPerk(player, 30) && PerkStatus.Has(player, RiposteEffect) && (!twoHanded || secondary))
        {
            float bonus = twoHanded ? PerkConfig.Float("RIPOSTE_2H_DAMAGE", 0.5f) : PerkConfig.Float("RIPOSTE_1H_DAMAGE", 0.3f);
            hit.m_damage.Modify(1f + bonus);
            if (twoHanded)
                hit.m_staggerMultiplier *= 1f + PerkConfig.Float("RIPOSTE_2H_STAGGER", 0.25f);
            PerkStatus.Remove(player, RiposteEffect);
            SwordFx.RiposteStrike(hit.m_point, hit.m_dir, twoHanded);
            player.Message(MessageHud.MessageType.TopLeft, Loc.F("Riposte! +{0}% damage", Mathf.RoundToInt(bonus * 100f)));
        }
        if (HasSwordMasterPerk(player, 40))
        {
            hit.m_damage.m_fire += hit.GetTotalDamage() * PerkConfig.Float("SEARING_EDGE_FIRE_PERCENT", 0.12f);
            SwordFx.SearingHit(hit.m_point);
        }
    }

    internal static void Forget(Player player)
    {
        DancingUntil.Remove(player);
    }

    /// <summary>True while the post-parry sword damage bonus is open.</summary>
    public static bool IsDancingSteelActive(Player player)
    {
        return player != null && DancingUntil.TryGetValue(player, out float until) && Time.time < until;
    }
}
