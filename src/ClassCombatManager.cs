using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimClassObelisk;

/// <summary>
/// Weapon classification, the class weapon damage multiplier, which skills feed which class, and the
/// summon and poison records the combat patches keep.
/// </summary>
public static class ClassCombatManager
{
    // Summons are recorded on the caster's machine and read on the creature owner's, so they live in
    // the summon's ZDO.
    private static readonly int SummonerKey = "vwc_summoner".GetStableHashCode();
    private static readonly int SummonSkillKey = "vwc_summon_skill".GetStableHashCode();

    // The last character whose hit carried poison into each target.
    private static readonly ConditionalWeakTable<Character, Character> PoisonSources = new ConditionalWeakTable<Character, Character>();

    private static Skills.SkillType SkillOf(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null ? item.m_shared.m_skillType : Skills.SkillType.None;
    }

    public static bool IsAxeWeapon(ItemDrop.ItemData item)
    {
        return SkillOf(item) == Skills.SkillType.Axes;
    }

    /// <summary>Bows and crossbows; ammunition is not a bow.</summary>
    public static bool IsBowWeapon(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            return false;
        Skills.SkillType skill = item.m_shared.m_skillType;
        return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
    }

    /// <summary>The Lancer's thrusting weapons: spears, and polearms, which count as spears too.</summary>
    public static bool IsSpearWeapon(ItemDrop.ItemData item)
    {
        Skills.SkillType skill = SkillOf(item);
        return skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms;
    }

    /// <summary>Polearms, and spears made to be held in both hands.</summary>
    public static bool IsPolearmWeapon(ItemDrop.ItemData item)
    {
        Skills.SkillType skill = SkillOf(item);
        return skill == Skills.SkillType.Polearms || (skill == Skills.SkillType.Spears && IsTwoHandedWeapon(item));
    }

    public static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    public static bool IsElementalMagicWeapon(ItemDrop.ItemData item)
    {
        return SkillOf(item) == Skills.SkillType.ElementalMagic;
    }

    /// <summary>
    /// The item that made the hit: the weapon in hand when its skill is the hit's, otherwise a spear
    /// or bow of that skill from the inventory (a thrown spear, a shot arrow). Null when none fits.
    /// </summary>
    public static ItemDrop.ItemData GetHitWeapon(Player player, HitData hit)
    {
        if (player == null || hit == null)
            return null;
        ItemDrop.ItemData current = player.GetCurrentWeapon();
        if (current != null && SkillOf(current) == hit.m_skill)
            return current;
        Inventory inventory = player.GetInventory();
        if (inventory == null)
            return null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (SkillOf(item) == hit.m_skill && (IsSpearWeapon(item) || IsBowWeapon(item)))
                return item;
        }
        return null;
    }

    /// <summary>
    /// 1 plus every class damage bonus that applies to the weapon's skill: each flat bonus from its
    /// perk level on, and the bonuses that hold while the player is in a state (Dancing Steel window,
    /// Rage, Rending Rhythm stacks, Blood Pact). 1 when there is no weapon.
    /// </summary>
    public static float GetClassDamageMultiplier(Player player, ItemDrop.ItemData weapon)
    {
        if (player == null || weapon == null || weapon.m_shared == null)
            return 1f;
        Skills.SkillType skill = weapon.m_shared.m_skillType;
        float bonus = 0f;
        switch (skill)
        {
            case Skills.SkillType.Swords:
                if (SwordMasterPerkManager.HasSwordMasterPerk(player, 10))
                    bonus += PerkConfig.Float("BLADE_TRAINING_DAMAGE_BONUS", 0.07f);
                if (SwordMasterPerkManager.HasSwordMasterPerk(player, 50) && SwordMasterPerkManager.IsDancingSteelActive(player))
                    bonus += PerkConfig.Float("DANCING_STEEL_PARRY_DAMAGE", 0.1f);
                break;
            case Skills.SkillType.Bows:
            case Skills.SkillType.Crossbows:
                if (ArcherPerkManager.HasArcherPerk(player, 10))
                    bonus += PerkConfig.Float("PRACTICED_AIM_DAMAGE_BONUS", 0.07f);
                if (skill == Skills.SkillType.Bows && ArcherPerkManager.HasArcherPerk(player, 50))
                    bonus += PerkConfig.Float("DEADEYE_DAMAGE_BONUS", 0.15f);
                break;
            case Skills.SkillType.Clubs:
                if (CrusherPerkManager.HasCrusherPerk(player, 10))
                    bonus += PerkConfig.Float("BONEBREAKER_DAMAGE_BONUS", 0.08f);
                if (CrusherPerkManager.HasCrusherPerk(player, 50))
                    bonus += PerkConfig.Float("EARTHSHAKER_DAMAGE_BONUS", 0.15f);
                break;
            case Skills.SkillType.Knives:
                if (AssassinPerkManager.HasAssassinPerk(player, 10))
                    bonus += PerkConfig.Float("CUTTHROAT_DAMAGE_BONUS", 0.07f);
                break;
            case Skills.SkillType.Unarmed:
                if (BrawlerPerkManager.HasBrawlerPerk(player, 10))
                    bonus += PerkConfig.Float("BARE_KNUCKLE_DAMAGE_BONUS", 0.08f);
                if (BrawlerPerkManager.HasBrawlerPerk(player, 50) && BrawlerPerkManager.IsRageActivePublic(player))
                    bonus += PerkConfig.Float("RAGE_DAMAGE_BONUS", 0.1f);
                break;
            case Skills.SkillType.ElementalMagic:
                if (WizardPerkManager.HasWizardPerk(player, 10))
                    bonus += PerkConfig.Float("EITR_WEAVE_DAMAGE_BONUS", 0.07f);
                break;
            case Skills.SkillType.Spears:
            case Skills.SkillType.Polearms:
                if (LancerPerkManager.HasLancerPerk(player, 10))
                    bonus += PerkConfig.Float("REACH_ADVANTAGE_DAMAGE_BONUS", 0.08f);
                // Impaling Momentum's +15% is fixed, as its perk text says.
                if (LancerPerkManager.HasLancerPerk(player, 50))
                    bonus += 0.15f;
                break;
            case Skills.SkillType.Axes:
                if (ExecutionerPerkManager.HasExecutionerPerk(player, 10))
                    bonus += PerkConfig.Float("CHOPPERS_TRAINING_DAMAGE_BONUS", 0.08f);
                if (ExecutionerPerkManager.HasExecutionerPerk(player, 30))
                    bonus += ExecutionerPerkManager.GetRendingStacks(player) * PerkConfig.Float("RENDING_RHYTHM_PER_STACK", 0.015f);
                if (ExecutionerPerkManager.HasExecutionerPerk(player, 50))
                    bonus += PerkConfig.Float("EXECUTE_DAMAGE_BONUS", 0.15f);
                break;
            case Skills.SkillType.BloodMagic:
                if (WarlockPerkManager.HasWarlockPerk(player, 10))
                    bonus += PerkConfig.Float("FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", 0.07f);
                if (WarlockPerkManager.HasWarlockPerk(player, 30) && WarlockPerkManager.IsBloodPactActive(player))
                    bonus += PerkConfig.Float("BLOOD_PACT_BONUS", 0.2f);
                break;
        }
        return 1f + bonus;
    }

    /// <summary>Whether damage under a skill earns XP for a class. One skill may feed several classes.</summary>
    public static bool IsSkillAppropriateForClass(Skills.SkillType skill, string className)
    {
        PlayerClass? playerClass = PlayerClassHelper.ParseFromInternalName(className);
        if (!playerClass.HasValue || skill == Skills.SkillType.None)
            return false;
        switch (playerClass.Value)
        {
            case PlayerClass.SwordMaster: return skill == Skills.SkillType.Swords;
            case PlayerClass.Archer: return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            case PlayerClass.Crusher: return skill == Skills.SkillType.Clubs;
            case PlayerClass.Assassin: return skill == Skills.SkillType.Knives;
            case PlayerClass.Brawler: return skill == Skills.SkillType.Unarmed;
            case PlayerClass.Wizard: return skill == Skills.SkillType.ElementalMagic;
            case PlayerClass.Lancer: return skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms;
            case PlayerClass.Bulwark: return skill == Skills.SkillType.Blocking;
            case PlayerClass.Executioner: return skill == Skills.SkillType.Axes;
            case PlayerClass.Warlock: return skill == Skills.SkillType.BloodMagic;
            default: return false;
        }
    }

    private static ZDO ZdoOf(Character character)
    {
        ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
        return view != null ? view.GetZDO() : null;
    }

    /// <summary>Marks a creature spawned by a player's weapon with its caster and the weapon's skill.</summary>
    public static void RecordSpawnedSummon(Character summon, Player caster, Skills.SkillType weaponSkill)
    {
        if (summon == null || caster == null || summon is Player)
            return;
        ZDO zdo = ZdoOf(summon);
        if (zdo == null)
            return;
        zdo.Set(SummonerKey, caster.GetPlayerID());
        zdo.Set(SummonSkillKey, (int)weaponSkill);
    }

    /// <summary>The player who summoned this creature, or null when uncommanded or not present.</summary>
    public static Player GetCommandingPlayer(Character character)
    {
        ZDO zdo = ZdoOf(character);
        long playerId = zdo != null ? zdo.GetLong(SummonerKey) : 0L;
        if (playerId == 0L)
            return null;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && player.GetPlayerID() == playerId)
                return player;
        }
        return null;
    }

    /// <summary>The skill of the weapon that summoned this creature, or None when it was not summoned.</summary>
    public static Skills.SkillType GetCommandedSummonSkill(Character character)
    {
        ZDO zdo = ZdoOf(character);
        if (zdo == null || zdo.GetLong(SummonerKey) == 0L)
            return Skills.SkillType.None;
        return (Skills.SkillType)zdo.GetInt(SummonSkillKey);
    }

    /// <summary>Remembers who last poisoned a target; a null source forgets it.</summary>
    public static void RecordPoisonSource(Character target, Character source)
    {
        if (target == null)
            return;
        if (source == null)
            PoisonSources.Remove(target);
        else
            PoisonSources.AddOrUpdate(target, source);
    }
}
