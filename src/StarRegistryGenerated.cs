/// <summary>
/// Feeds ClassStarManager a fixed table for ten classes in one pass. Apply makes 84 Register calls,
/// each tying an upper-case key to a perk key, the class name, a StarRule, a float and a level. It
/// then makes 50 SetPerkName calls that give each perk key a display name and level. A perk key is
/// the class name, a pipe and the level, and within this table that repeated string is the only
/// link between the registered keys and the perk names. Nothing here reads results back, so calling
/// Apply twice simply repeats every call.
/// </summary>
internal static class StarRegistryGenerated
{
    /// <summary>
    /// Has no guards or branches: the calls run straight through in source order, with every
    /// Register call before any SetPerkName call.
    /// </summary>
    internal static void Apply()
    {
        // Archer entries. Across the whole table the last argument equals the number after the
        // pipe in the perk key, and the third argument equals the text before the pipe.
        ClassStarManager.Register("PRACTICED_AIM_DAMAGE_BONUS", "Archer|10", "Archer", StarRule.Linear, 0f, 10);
        // The float is nonzero exactly for StarRule.Steps and StarRule.Capped entries, such as
        // 0.35 here; every Linear, Diminishing, Duration, Descending and Discount entry passes 0.
        ClassStarManager.Register("MAGIC_SHOT_REFUND_CHANCE", "Archer|20", "Archer", StarRule.Steps, 0.35f, 20);
        ClassStarManager.Register("COMBAT_RHYTHM_DURATION", "Archer|30", "Archer", StarRule.Duration, 0f, 30);
        // This key, the one above and COMBAT_RHYTHM_REDUCTION further down all share Archer|30, so
        // one perk key can carry several registered keys.
        ClassStarManager.Register("QUICK_CRANK_DURATION", "Archer|30", "Archer", StarRule.Duration, 0f, 30);
        // STORM_FLETCHING is the only key under Archer|40, and every class except Crusher likewise
        // registers exactly one key at level 40.
        ClassStarManager.Register("STORM_FLETCHING_LIGHTNING_PERCENT", "Archer|40", "Archer", StarRule.Diminishing, 0f, 40);
        ClassStarManager.Register("DEADEYE_DAMAGE_BONUS", "Archer|50", "Archer", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("DEADEYE_RANGE_BONUS", "Archer|50", "Archer", StarRule.Linear, 0f, 50);
        // Sits after the level 50 entries yet is still registered under Archer|30 at level 30; the
        // list groups entries by class, not strictly by level.
        ClassStarManager.Register("COMBAT_RHYTHM_REDUCTION", "Archer|30", "Archer", StarRule.Diminishing, 0f, 30);
        // Assassin entries; levels 20, 30 and 50 carry two keys each, and levels 10 and 40 carry
        // one.
        ClassStarManager.Register("CUTTHROAT_DAMAGE_BONUS", "Assassin|10", "Assassin", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("SILENT_HANDS_STAMINA_REDUCTION", "Assassin|20", "Assassin", StarRule.Diminishing, 0f, 20);
        // Another Steps entry, here with float 1.9; across the table the Steps floats range from
        // 0.08 to 60.
        ClassStarManager.Register("SILENT_HANDS_CROUCH_SPEED_MULT", "Assassin|20", "Assassin", StarRule.Steps, 1.9f, 20);
        ClassStarManager.Register("ASSASSINATION_DAMAGE_BONUS", "Assassin|30", "Assassin", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("ASSASSINATION_SPEED_DURATION", "Assassin|30", "Assassin", StarRule.Duration, 0f, 30);
        // The only StarRule.Capped entry in the table, passing float 3.
        ClassStarManager.Register("MAX_POISON_STACKS", "Assassin|40", "Assassin", StarRule.Capped, 3f, 40);
        ClassStarManager.Register("TWIST_KNIFE_DAMAGE_BONUS", "Assassin|50", "Assassin", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("TWIST_KNIFE_DAMAGE_REDUCTION", "Assassin|50", "Assassin", StarRule.Linear, 0f, 50);
        // Brawler entries; the three RAGE keys at level 50 all use StarRule.Steps, each with its
        // own float: 1.75, 20 and 0.3.
        ClassStarManager.Register("BARE_KNUCKLE_DAMAGE_BONUS", "Brawler|10", "Brawler", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("LIGHT_ON_FEET_STAMINA_REDUCTION", "Brawler|20", "Brawler", StarRule.Linear, 0f, 20);
        ClassStarManager.Register("ONE_TWO_COMBO_DAMAGE_BONUS", "Brawler|30", "Brawler", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("ONE_TWO_COMBO_STAMINA_RESTORE", "Brawler|30", "Brawler", StarRule.Linear, 0f, 30);
        ClassStarManager.Register("IRON_FIST_SPIRIT_PERCENT", "Brawler|40", "Brawler", StarRule.Linear, 0f, 40);
        ClassStarManager.Register("RAGE_ATTACK_SPEED", "Brawler|50", "Brawler", StarRule.Steps, 1.75f, 50);
        ClassStarManager.Register("RAGE_DURATION", "Brawler|50", "Brawler", StarRule.Steps, 20f, 50);
        ClassStarManager.Register("RAGE_DAMAGE_BONUS", "Brawler|50", "Brawler", StarRule.Steps, 0.3f, 50);
        // Bulwark registers two keys at level 10 and none at level 20, though Bulwark|20 is still
        // named in the SetPerkName list.
        ClassStarManager.Register("SHIELD_WALL_BLOCK_POWER", "Bulwark|10", "Bulwark", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("SHIELD_WALL_STAMINA_REDUCTION", "Bulwark|10", "Bulwark", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("PERFECT_GUARD_STAGGER_BONUS", "Bulwark|30", "Bulwark", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("PERFECT_GUARD_STAMINA_RESTORE", "Bulwark|30", "Bulwark", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("THORNS_PIERCE_PERCENT", "Bulwark|40", "Bulwark", StarRule.Diminishing, 0f, 40);
        ClassStarManager.Register("REVERB_SHOCKWAVE_DAMAGE", "Bulwark|50", "Bulwark", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("REVERB_RANGE", "Bulwark|50", "Bulwark", StarRule.Diminishing, 0f, 50);
        // Crusher entries; five COLD_SNAP keys share Crusher|30, one Linear and four Diminishing,
        // and both COLD_STEEL keys at level 40 use Steps.
        ClassStarManager.Register("BONEBREAKER_DAMAGE_BONUS", "Crusher|10", "Crusher", StarRule.Linear, 0f, 10);
        // COLOSSUS is the only key under Crusher|20 and uses Steps with 0.75.
        ClassStarManager.Register("COLOSSUS_WEIGHT_REDUCTION", "Crusher|20", "Crusher", StarRule.Steps, 0.75f, 20);
        ClassStarManager.Register("COLD_SNAP_1H_LIGHT", "Crusher|30", "Crusher", StarRule.Linear, 0f, 30);
        ClassStarManager.Register("COLD_SNAP_1H_HEAVY", "Crusher|30", "Crusher", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("COLD_SNAP_2H_HEAVY", "Crusher|30", "Crusher", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("COLD_SNAP_2H_LIGHT", "Crusher|30", "Crusher", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("COLD_SNAP_RADIUS", "Crusher|30", "Crusher", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("COLD_STEEL_SHATTER_BONUS", "Crusher|40", "Crusher", StarRule.Steps, 2f, 40);
        ClassStarManager.Register("COLD_STEEL_SLOW_PER_STACK", "Crusher|40", "Crusher", StarRule.Steps, 0.08f, 40);
        ClassStarManager.Register("EARTHSHAKER_DAMAGE_BONUS", "Crusher|50", "Crusher", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("EARTHSHAKER_DURATION", "Crusher|50", "Crusher", StarRule.Duration, 0f, 50);
        // Executioner registers keys only at levels 40 and 50; its perks at levels 10, 20 and 30
        // are named below with no Register entry.
        ClassStarManager.Register("HEMORRHAGE_DURATION", "Executioner|40", "Executioner", StarRule.Duration, 0f, 40);
        ClassStarManager.Register("EXECUTE_DAMAGE_BONUS", "Executioner|50", "Executioner", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("EXECUTE_LOW_HEALTH_BONUS", "Executioner|50", "Executioner", StarRule.Steps, 0.2f, 50);
        // Lancer has no level 20 key; Lancer|20 appears only in the SetPerkName list.
        ClassStarManager.Register("REACH_ADVANTAGE_DAMAGE_BONUS", "Lancer|10", "Lancer", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("SPEAR_STORM_PER_STACK", "Lancer|30", "Lancer", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("SPEAR_STORM_DURATION", "Lancer|30", "Lancer", StarRule.Duration, 0f, 30);
        ClassStarManager.Register("STORMPOINT_LIGHTNING_PERCENT", "Lancer|40", "Lancer", StarRule.Diminishing, 0f, 40);
        ClassStarManager.Register("IMPALING_MOMENTUM_BONUS", "Lancer|50", "Lancer", StarRule.Linear, 0f, 50);
        // The only StarRule.Descending entry in the table.
        ClassStarManager.Register("IMPALING_MOMENTUM_THROW_DISTANCE", "Lancer|50", "Lancer", StarRule.Descending, 0f, 50);
        ClassStarManager.Register("SPEAR_MASTERY_VELOCITY", "Lancer|50", "Lancer", StarRule.Steps, 1.25f, 50);
        // Sword Master entries; the space in the class name is copied as is into the perk key, and
        // SetPerkName uses the same spelling.
        ClassStarManager.Register("BLADE_TRAINING_DAMAGE_BONUS", "Sword Master|10", "Sword Master", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("DUELIST_STAMINA_REDUCTION", "Sword Master|20", "Sword Master", StarRule.Linear, 0f, 20);
        ClassStarManager.Register("RIPOSTE_1H_DAMAGE", "Sword Master|30", "Sword Master", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("RIPOSTE_2H_DAMAGE", "Sword Master|30", "Sword Master", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("RIPOSTE_2H_STAGGER", "Sword Master|30", "Sword Master", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("RIPOSTE_DURATION", "Sword Master|30", "Sword Master", StarRule.Duration, 0f, 30);
        ClassStarManager.Register("SEARING_EDGE_FIRE_PERCENT", "Sword Master|40", "Sword Master", StarRule.Diminishing, 0f, 40);
        // Dancing Steel pairs this Steps key with Linear and Duration keys under the same Sword
        // Master|50 perk key.
        ClassStarManager.Register("DANCING_STEEL_ATTACK_SPEED", "Sword Master|50", "Sword Master", StarRule.Steps, 1.3f, 50);
        ClassStarManager.Register("DANCING_STEEL_PARRY_DAMAGE", "Sword Master|50", "Sword Master", StarRule.Linear, 0f, 50);
        ClassStarManager.Register("DANCING_STEEL_PARRY_DURATION", "Sword Master|50", "Sword Master", StarRule.Duration, 0f, 50);
        // Warlock entries; each of its five levels carries at least one key.
        ClassStarManager.Register("FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", "Warlock|10", "Warlock", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("BLOOD_FEAST_FOOD_HEALTH_BONUS", "Warlock|20", "Warlock", StarRule.Diminishing, 0f, 20);
        ClassStarManager.Register("BLOOD_FEAST_REGEN_BONUS", "Warlock|20", "Warlock", StarRule.Diminishing, 0f, 20);
        ClassStarManager.Register("BLOOD_PACT_BONUS", "Warlock|30", "Warlock", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("BLOOD_PACT_DURATION", "Warlock|30", "Warlock", StarRule.Duration, 0f, 30);
        // StarRule.Discount appears only here and at ARCANE_EFFICIENCY_EITR_MULT, both at level 40
        // with float 0.
        ClassStarManager.Register("DARK_EFFICIENCY_EITR_MULT", "Warlock|40", "Warlock", StarRule.Discount, 0f, 40);
        // Sanguine Reclamation's three keys mix Linear, Duration and Diminishing rules under one
        // perk key, so the rule is chosen per key rather than per perk.
        ClassStarManager.Register("SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", "Warlock|50", "Warlock", StarRule.Linear, 0f, 50);
        ClassStarManager.Register("SANGUINE_RECLAMATION_DURATION", "Warlock|50", "Warlock", StarRule.Duration, 0f, 50);
        ClassStarManager.Register("SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", "Warlock|50", "Warlock", StarRule.Diminishing, 0f, 50);
        // Wizard entries; Wizard|50 carries eight keys, the most under any single perk key in the
        // table.
        ClassStarManager.Register("EITR_WEAVE_DAMAGE_BONUS", "Wizard|10", "Wizard", StarRule.Linear, 0f, 10);
        ClassStarManager.Register("ARCANE_NOURISHMENT_FOOD_EITR_BONUS", "Wizard|20", "Wizard", StarRule.Diminishing, 0f, 20);
        ClassStarManager.Register("ARCANE_SURGE_DURATION", "Wizard|30", "Wizard", StarRule.Duration, 0f, 30);
        ClassStarManager.Register("ARCANE_SURGE_REGEN_BONUS", "Wizard|30", "Wizard", StarRule.Diminishing, 0f, 30);
        ClassStarManager.Register("ARCANE_EFFICIENCY_EITR_MULT", "Wizard|40", "Wizard", StarRule.Discount, 0f, 40);
        // Like RAGE_DURATION, this duration key uses StarRule.Steps with a float, 60, while every
        // other _DURATION key uses StarRule.Duration.
        ClassStarManager.Register("ARCHMAGE_AURA_DURATION", "Wizard|50", "Wizard", StarRule.Steps, 60f, 50);
        ClassStarManager.Register("FROST_ARMOR_BONUS", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("IMMOLATION_AURA_DAMAGE", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("IMMOLATION_AURA_RADIUS", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("STORMSTRIDE_JUMP_BONUS", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("STORMSTRIDE_SPEED_BONUS", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);
        ClassStarManager.Register("VERDANT_AURA_HEAL_PER_SEC", "Wizard|50", "Wizard", StarRule.Linear, 0f, 50);
        ClassStarManager.Register("VERDANT_AURA_RADIUS", "Wizard|50", "Wizard", StarRule.Diminishing, 0f, 50);

        // Names all 50 perk keys, five per class at levels 10 through 50, repeating the level as
        // the last argument. Display names need not echo the key prefixes: Archer|30 is Arrow
        // Slinger, while its keys start with COMBAT_RHYTHM and QUICK_CRANK.
        ClassStarManager.SetPerkName("Archer|10", "Practiced Aim", 10);
        ClassStarManager.SetPerkName("Archer|20", "Magic Shot", 20);
        ClassStarManager.SetPerkName("Archer|30", "Arrow Slinger", 30);
        ClassStarManager.SetPerkName("Archer|40", "Storm Fletching", 40);
        ClassStarManager.SetPerkName("Archer|50", "Deadeye", 50);
        ClassStarManager.SetPerkName("Assassin|10", "Cutthroat", 10);
        ClassStarManager.SetPerkName("Assassin|20", "Silent Hands", 20);
        ClassStarManager.SetPerkName("Assassin|30", "Assassination", 30);
        ClassStarManager.SetPerkName("Assassin|40", "Venom Coating", 40);
        ClassStarManager.SetPerkName("Assassin|50", "Twist the Knife", 50);
        ClassStarManager.SetPerkName("Brawler|10", "Bare-Knuckle Training", 10);
        ClassStarManager.SetPerkName("Brawler|20", "Light on Your Feet", 20);
        ClassStarManager.SetPerkName("Brawler|30", "One-Two Combo", 30);
        ClassStarManager.SetPerkName("Brawler|40", "Iron Fist", 40);
        ClassStarManager.SetPerkName("Brawler|50", "Rage", 50);
        ClassStarManager.SetPerkName("Bulwark|10", "Shield Wall", 10);
        // Named here although no Register call above uses Bulwark|20; the same holds for
        // Executioner|10, Executioner|20, Executioner|30 and Lancer|20.
        ClassStarManager.SetPerkName("Bulwark|20", "Shield Bearer", 20);
        ClassStarManager.SetPerkName("Bulwark|30", "Perfect Guard", 30);
        ClassStarManager.SetPerkName("Bulwark|40", "Thorns", 40);
        ClassStarManager.SetPerkName("Bulwark|50", "Reverb!", 50);
        ClassStarManager.SetPerkName("Crusher|10", "Bonebreaker", 10);
        ClassStarManager.SetPerkName("Crusher|20", "Colossus", 20);
        ClassStarManager.SetPerkName("Crusher|30", "Cold Snap", 30);
        ClassStarManager.SetPerkName("Crusher|40", "Cold Steel", 40);
        ClassStarManager.SetPerkName("Crusher|50", "Earthshaker", 50);
        ClassStarManager.SetPerkName("Executioner|10", "Chopper's Training", 10);
        ClassStarManager.SetPerkName("Executioner|20", "Woodsman's Carry", 20);
        ClassStarManager.SetPerkName("Executioner|30", "Rending Rhythm", 30);
        ClassStarManager.SetPerkName("Executioner|40", "Hemorrhage", 40);
        ClassStarManager.SetPerkName("Executioner|50", "Execute", 50);
        ClassStarManager.SetPerkName("Lancer|10", "Reach Advantage", 10);
        ClassStarManager.SetPerkName("Lancer|20", "Balanced Grip", 20);
        ClassStarManager.SetPerkName("Lancer|30", "Spear Storm", 30);
        ClassStarManager.SetPerkName("Lancer|40", "Stormpoint", 40);
        ClassStarManager.SetPerkName("Lancer|50", "Impaling Momentum", 50);
        ClassStarManager.SetPerkName("Sword Master|10", "Blade Training", 10);
        ClassStarManager.SetPerkName("Sword Master|20", "Duelist's Balance", 20);
        ClassStarManager.SetPerkName("Sword Master|30", "Riposte Training", 30);
        ClassStarManager.SetPerkName("Sword Master|40", "Searing Edge", 40);
        ClassStarManager.SetPerkName("Sword Master|50", "Dancing Steel", 50);
        ClassStarManager.SetPerkName("Warlock|10", "Forbidden Knowledge", 10);
        ClassStarManager.SetPerkName("Warlock|20", "Blood Feast", 20);
        ClassStarManager.SetPerkName("Warlock|30", "Blood Pact", 30);
        ClassStarManager.SetPerkName("Warlock|40", "Dark Efficiency", 40);
        ClassStarManager.SetPerkName("Warlock|50", "Sanguine Reclamation", 50);
        ClassStarManager.SetPerkName("Wizard|10", "Eitr Weave", 10);
        ClassStarManager.SetPerkName("Wizard|20", "Arcane Nourishment", 20);
        ClassStarManager.SetPerkName("Wizard|30", "Arcane Surge", 30);
        ClassStarManager.SetPerkName("Wizard|40", "Arcane Efficiency", 40);
        // Last call of Apply; once it returns, every perk key used by a Register call has a name,
        // and so do five perk keys with no registrations.
        ClassStarManager.SetPerkName("Wizard|50", "Archmage", 50);
    }
}
