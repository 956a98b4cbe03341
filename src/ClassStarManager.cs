using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerSync;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimClassObelisk;

/// <summary>
/// Class star levels. Each class earns points by filling its 1-50 bar again, spends them on perk
/// group ranks, and every rankable perk value is scaled by the rank of its group.
/// </summary>
public static class ClassStarManager {
    /// <summary>
    /// Every registry lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, StarPerkDef> Perks = new Dictionary<string, StarPerkDef>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, StarGroupDef> Groups = new Dictionary<string, StarGroupDef>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> GroupNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Per-character migration marks. Weak-keyed on the data object, so nothing to persist or prune.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerClassData, System.Collections.Generic.HashSet<string>> MigratedClasses =
        new System.Runtime.CompilerServices.ConditionalWeakTable<PlayerClassData, System.Collections.Generic.HashSet<string>>();
    // Stat keys that read better with friendlier words in the card.
    private static readonly Dictionary<string, string> LabelOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "IMPALING_MOMENTUM_BONUS", "Distant damage" },
        { "IMPALING_MOMENTUM_THROW_DISTANCE", "Range" },
        { "COMBAT_RHYTHM_DURATION", "Slinger duration" },
        { "QUICK_CRANK_DURATION", "Crank duration" },
        { "COLD_STEEL_SHATTER_BONUS", "Shatter damage" },
        { "COLD_STEEL_SLOW_PER_STACK", "Slow per stack" },
        { "DARK_EFFICIENCY_EITR_MULT", "Eitr cost" },
        { "ARCANE_EFFICIENCY_EITR_MULT", "Eitr cost" },
        { "SPEAR_MASTERY_VELOCITY", "Velocity" },
        { "SPEAR_STORM_PER_STACK", "Per stack" },
        { "SPEAR_STORM_DURATION", "Time" },
        { "STORMPOINT_LIGHTNING_PERCENT", "Lightning" },
        { "REACH_ADVANTAGE_DAMAGE_BONUS", "Damage" },
        { "MAX_POISON_STACKS", "Stacks" },
        { "COLD_SNAP_1H_LIGHT", "1H light splash" },
        { "COLD_SNAP_1H_HEAVY", "1H heavy splash" },
        { "COLD_SNAP_2H_LIGHT", "2H light splash" },
        { "COLD_SNAP_2H_HEAVY", "2H heavy splash" },
        { "COLD_SNAP_RADIUS", "Splash radius" },
        { "RIPOSTE_1H_DAMAGE", "1H damage" },
        { "RIPOSTE_2H_DAMAGE", "2H damage" },
        { "RIPOSTE_2H_STAGGER", "2H stagger" },
        { "VERDANT_AURA_HEAL_PER_SEC", "Heal / s" },
        { "IMMOLATION_AURA_DAMAGE", "Aura damage" },
        { "SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", "Heal cap" },
        { "BLOOD_PACT_DURATION", "Time" },
        { "ARCHMAGE_AURA_DURATION", "Time" },
    };
    // Raw values stored as fractions but read best as percent points.
    private static readonly HashSet<string> FractionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "COLD_STEEL_SHATTER_BONUS", "WOODSMANS_CARRY_WEIGHT_REDUCTION", "COLOSSUS_WEIGHT_REDUCTION"
    };
    // Raw percent points that must read with the same "X%" unit as their ordinary sibling percent
    // perks rather than the multiplier fallback's "+X%" reading of large baseValues.
    private static readonly HashSet<string> PercentPointKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { };
    // Rare, deliberate integer perks whose config default is 0 until opt-in.
    private static readonly Dictionary<string, float> IntegerKeyDefaults = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase) {
        { "SPEAR_STORM_MAX_STACKS", 5f }
    };
    private static readonly string[] LabelSuffixes = new string[] {
        "_DAMAGE_BONUS", "_WEIGHT_REDUCTION", "_STAMINA_REDUCTION", "_DAMAGE_REDUCTION",
        "_REDUCTION", "_PER_STACK", "_PERCENT", "_DURATION", "_CHANCE", "_DISTANCE", "_RADIUS", "_RANGE", "_BONUS",
        "_VELOCITY", "_STACKS", "_SPEED", "_TTL", "_WINDOW", "_HEAL_PER_SEC"
    };
    // Where each perk sits in the card's value grid: column header, and an optional row label.
    // The row label is the perk's own name for the grid - only the three splashes share a
    // column, and "1H heavy" / "2H light" / ... don't read as anything on their own.
    // Anything missing gets its own label as the column and falls in after the ordered columns.
    private static readonly Dictionary<string, KeyValuePair<string, string>> GridPlace = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase) {
        { "PRACTICED_AIM_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "MAGIC_SHOT_REFUND_CHANCE", new KeyValuePair<string, string>("Ammo saved", "") },
        { "COMBAT_RHYTHM_DURATION", new KeyValuePair<string, string>("Arrow Slinger (bow)", "") },
        { "QUICK_CRANK_DURATION", new KeyValuePair<string, string>("Quick Crank (crossbow)", "") },
        { "STORM_FLETCHING_LIGHTNING_PERCENT", new KeyValuePair<string, string>("Target damage taken", "") },
        { "DEADEYE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "DEADEYE_RANGE_BONUS", new KeyValuePair<string, string>("Long-range damage", "") },
        { "COMBAT_RHYTHM_REDUCTION", new KeyValuePair<string, string>("Faster draw / reload", "") },
        { "CUTTHROAT_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "SILENT_HANDS_STAMINA_REDUCTION", new KeyValuePair<string, string>("Stamina saved", "") },
        { "SILENT_HANDS_CROUCH_SPEED_MULT", new KeyValuePair<string, string>("Crouch speed", "") },
        { "ASSASSINATION_DAMAGE_BONUS", new KeyValuePair<string, string>("Stealth hit damage", "") },
        { "ASSASSINATION_SPEED_DURATION", new KeyValuePair<string, string>("Speed buff", "") },
        { "SHADOW_VEIL_DURATION", new KeyValuePair<string, string>("Shadow Veil", "") },
        { "MAX_POISON_STACKS", new KeyValuePair<string, string>("Poison stacks", "") },
        { "TWIST_KNIFE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage vs poisoned", "") },
        { "TWIST_KNIFE_DAMAGE_REDUCTION", new KeyValuePair<string, string>("Damage taken reduced", "") },
        { "BARE_KNUCKLE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "LIGHT_ON_FEET_STAMINA_REDUCTION", new KeyValuePair<string, string>("Stamina saved", "") },
        { "ONE_TWO_COMBO_DAMAGE_BONUS", new KeyValuePair<string, string>("3rd hit damage", "") },
        { "ONE_TWO_COMBO_STAMINA_RESTORE", new KeyValuePair<string, string>("Stamina restored", "") },
        { "IRON_FIST_SPIRIT_PERCENT", new KeyValuePair<string, string>("Spirit damage", "") },
        { "RAGE_DURATION", new KeyValuePair<string, string>("Duration", "") },
        { "RAGE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "RAGE_ATTACK_SPEED", new KeyValuePair<string, string>("Attack speed", "") },
        { "SHIELD_WALL_BLOCK_POWER", new KeyValuePair<string, string>("Block power", "") },
        { "SHIELD_WALL_STAMINA_REDUCTION", new KeyValuePair<string, string>("Block stamina saved", "") },
        { "PERFECT_GUARD_STAGGER_BONUS", new KeyValuePair<string, string>("Next hit stagger", "") },
        { "PERFECT_GUARD_STAMINA_RESTORE", new KeyValuePair<string, string>("Stamina restored", "") },
        { "THORNS_PIERCE_PERCENT", new KeyValuePair<string, string>("Reflected damage", "") },
        { "REVERB_SHOCKWAVE_DAMAGE", new KeyValuePair<string, string>("Shockwave damage", "") },
        { "REVERB_RANGE", new KeyValuePair<string, string>("Range", "") },
        { "BONEBREAKER_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "COLOSSUS_WEIGHT_REDUCTION", new KeyValuePair<string, string>("Weight reduced", "") },
        { "COLD_SNAP_1H_LIGHT", new KeyValuePair<string, string>("One-handed splash", "Light") },
        { "COLD_SNAP_1H_HEAVY", new KeyValuePair<string, string>("One-handed splash", "Heavy") },
        { "COLD_SNAP_2H_LIGHT", new KeyValuePair<string, string>("Two-handed splash", "Light") },
        { "COLD_SNAP_2H_HEAVY", new KeyValuePair<string, string>("Two-handed splash", "Heavy") },
        { "COLD_SNAP_RADIUS", new KeyValuePair<string, string>("Splash radius", "") },
        { "COLD_STEEL_SHATTER_BONUS", new KeyValuePair<string, string>("Shatter damage", "") },
        { "COLD_STEEL_SLOW_PER_STACK", new KeyValuePair<string, string>("Slow per stack", "") },
        { "EARTHSHAKER_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "EARTHSHAKER_DURATION", new KeyValuePair<string, string>("Speed buff", "") },
        { "CHOPPERS_TRAINING_DAMAGE_BONUS", new KeyValuePair<string, string>("Combat damage", "") },
        { "CHOPPERS_TRAINING_TREE_BONUS", new KeyValuePair<string, string>("Tree damage", "") },
        { "WOODSMANS_CARRY_WEIGHT_REDUCTION", new KeyValuePair<string, string>("Axe weight", "") },
        { "WOODSMANS_CARRY_WOOD_REDUCTION", new KeyValuePair<string, string>("Wood weight", "") },
        { "RENDING_RHYTHM_PER_STACK", new KeyValuePair<string, string>("Damage per stack", "") },
        { "RENDING_RHYTHM_DURATION", new KeyValuePair<string, string>("Stack time", "") },
        { "RENDING_RHYTHM_SPEED_PER_STACK", new KeyValuePair<string, string>("Attack speed per stack", "") },
        { "HEMORRHAGE_PERCENT", new KeyValuePair<string, string>("Bleed per stack each second", "") },
        { "HEMORRHAGE_DURATION", new KeyValuePair<string, string>("Bleed time", "") },
        { "EXECUTE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "EXECUTE_LOW_HEALTH_BONUS", new KeyValuePair<string, string>("Below 40% health", "") },
        { "REACH_ADVANTAGE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "SPEAR_RECALL_TIMEOUT", new KeyValuePair<string, string>("Back from the ground", "") },
        { "SPEAR_STORM_PER_STACK", new KeyValuePair<string, string>("Per stack", "") },
        { "SPEAR_STORM_DURATION", new KeyValuePair<string, string>("Stack time", "") },
        { "STORMPOINT_LIGHTNING_PERCENT", new KeyValuePair<string, string>("Target damage taken", "") },
        { "IMPALING_MOMENTUM_BONUS", new KeyValuePair<string, string>("Distant damage", "") },
        { "IMPALING_MOMENTUM_THROW_DISTANCE", new KeyValuePair<string, string>("Counts beyond", "") },
        { "SPEAR_MASTERY_VELOCITY", new KeyValuePair<string, string>("Throw speed", "") },
        { "BLADE_TRAINING_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "DUELIST_STAMINA_REDUCTION", new KeyValuePair<string, string>("Stamina saved", "") },
        { "RIPOSTE_DURATION", new KeyValuePair<string, string>("Window", "") },
        { "RIPOSTE_1H_DAMAGE", new KeyValuePair<string, string>("One-handed", "Damage") },
        { "RIPOSTE_2H_DAMAGE", new KeyValuePair<string, string>("Two-handed special", "Damage") },
        { "RIPOSTE_2H_STAGGER", new KeyValuePair<string, string>("Two-handed special", "Stagger") },
        { "SEARING_EDGE_FIRE_PERCENT", new KeyValuePair<string, string>("Fire damage", "") },
        { "DANCING_STEEL_ATTACK_SPEED", new KeyValuePair<string, string>("Attack speed", "") },
        { "DANCING_STEEL_PARRY_DAMAGE", new KeyValuePair<string, string>("After parry", "Damage") },
        { "DANCING_STEEL_PARRY_DURATION", new KeyValuePair<string, string>("After parry", "Time") },
        { "FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "BLOOD_FEAST_FOOD_HEALTH_BONUS", new KeyValuePair<string, string>("Food health", "") },
        { "BLOOD_FEAST_REGEN_BONUS", new KeyValuePair<string, string>("Health regen", "") },
        { "BLOOD_PACT_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "BLOOD_PACT_DURATION", new KeyValuePair<string, string>("Duration", "") },
        { "DARK_EFFICIENCY_EITR_MULT", new KeyValuePair<string, string>("Eitr cost", "") },
        { "SANGUINE_RECLAMATION_DURATION", new KeyValuePair<string, string>("Duration", "") },
        { "SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", new KeyValuePair<string, string>("Lifesteal", "") },
        { "SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", new KeyValuePair<string, string>("Heal cap / s", "") },
        { "EITR_WEAVE_DAMAGE_BONUS", new KeyValuePair<string, string>("Damage", "") },
        { "ARCANE_NOURISHMENT_FOOD_EITR_BONUS", new KeyValuePair<string, string>("Food eitr", "") },
        { "ARCANE_SURGE_DURATION", new KeyValuePair<string, string>("Duration", "") },
        { "ARCANE_SURGE_REGEN_BONUS", new KeyValuePair<string, string>("Eitr regen", "") },
        { "ARCANE_EFFICIENCY_EITR_MULT", new KeyValuePair<string, string>("Eitr cost", "") },
        { "ARCHMAGE_AURA_DURATION", new KeyValuePair<string, string>("Duration", "") },
        { "FROST_ARMOR_BONUS", new KeyValuePair<string, string>("Frost Armor", "") },
        { "IMMOLATION_AURA_DAMAGE", new KeyValuePair<string, string>("Immolation Aura", "Damage") },
        { "IMMOLATION_AURA_RADIUS", new KeyValuePair<string, string>("Immolation Aura", "Radius") },
        { "STORMSTRIDE_SPEED_BONUS", new KeyValuePair<string, string>("Stormstrider", "Speed") },
        { "STORMSTRIDE_JUMP_BONUS", new KeyValuePair<string, string>("Stormstrider", "Jump") },
        { "VERDANT_AURA_HEAL_PER_SEC", new KeyValuePair<string, string>("Verdant Aura", "Heal / s") },
        { "VERDANT_AURA_RADIUS", new KeyValuePair<string, string>("Verdant Aura", "Radius") },
    };
    private static readonly string[] GridColumnOrder = new string[] { "Duration", "Window", "Damage", "Frost Armor", "Immolation Aura", "Stormstrider", "Verdant Aura", "One-handed splash", "Two-handed splash", "One-handed", "Two-handed special" };

    // Icon aliases: a generated icon name mapped onto art that already exists under another name.
    public static readonly Dictionary<string, string> ArtOverrides = new Dictionary<string, string> {
        { "perk_arcane_surge_128", "buff_arcane_surge_128" }
    };
    private const string ConfigFileName = "ixtavio.valheimweaponclasses_continued.stars.cfg";
    private const int DefaultPointsPerCycle = 1;
    private const int DefaultMaxRank = 3;
    public const int ResetCostXp = 1000;
    private static ConfigFile _config;
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _pointsPerCycle;
    private static ConfigEntry<int> _maxRank;
    // Guards the seeding: the registry calls stay in for startup, but Initialize can be called
    // any number of times afterwards without re-registering a single perk.
    private static bool _seedDone;
    // Server side: the ranks each connected machine reported, and the session they belong to.
    private static ZRoutedRpc _rankSession;
    /// <summary>
    /// Keyed by peer UID, and each entry maps "class|group" to a rank.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<string, int>> _serverRanks = new Dictionary<long, Dictionary<string, int>>();

    public static int PointsPerCycle
    {
        // Never negative. This is the configured value once bound, and 1 before that.
        get { return Math.Max(0, _pointsPerCycle != null ? _pointsPerCycle.Value : DefaultPointsPerCycle); }
    }
    public static int MaxRank
    {
        // Held to 1..3 whatever the file says, matching the bound range.
        get { return Math.Max(1, Math.Min(3, _maxRank != null ? _maxRank.Value : DefaultMaxRank)); }
    }

    public static bool Enabled
    {
        // Reads as enabled before Initialize has bound the setting.
        get { return _enabled == null || _enabled.Value; }
    }

    /// <summary>
    /// Binds the star settings, registers them for server sync and seeds the registry once.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            // One-time seed. The calls themselves populate the single static registry, so they
            // are guarded here, not removed.
            if (_seedDone) return;
            // The settings are bound before SyncWithServer, which adds these same entries. Binding
            // them after it would hand it nulls.
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, ConfigFileName), true);
            _enabled = _config.Bind("Stars", "Enabled", true,
                "Enable class star levels. When off, every perk value is exactly its configured base.");
            _pointsPerCycle = _config.Bind("Stars", "PointsPerBar", DefaultPointsPerCycle,
                new ConfigDescription("Star points granted each time a class fills 1-50 again after reaching 50.",
                    new AcceptableValueRange<int>(0, int.MaxValue)));
            _maxRank = _config.Bind("Stars", "MaxRank", DefaultMaxRank,
                new ConfigDescription("Maximum rank a single perk can reach (1 = baseline rank, so 3 = base, x2, x3).",
                    new AcceptableValueRange<int>(1, DefaultMaxRank)));
            Jotunn.Managers.SynchronizationManager.Instance.RegisterCustomConfig(_config);
            SyncWithServer();
            // The table perks are registered after the generated ones. Register replaces by id, so
            // the table definitions win for any shared id.
            StarRegistryGenerated.Apply();

            // Table perks: each rank reads its value from a fixed table, scaled by the configured value.
            RegisterTable("SHADOW_VEIL_DURATION", "Assassin|30", "Assassin", 30, new float[] { 2.5f, 3.5f, 5.0f });
            RegisterTable("CHOPPERS_TRAINING_DAMAGE_BONUS", "Executioner|10", "Executioner", 10, new float[] { 0.08f, 0.16f, 0.24f });
            RegisterTable("CHOPPERS_TRAINING_TREE_BONUS", "Executioner|10", "Executioner", 10, new float[] { 0.15f, 0.30f, 0.45f });
            RegisterTable("WOODSMANS_CARRY_WEIGHT_REDUCTION", "Executioner|20", "Executioner", 20, new float[] { 0.20f, 0.40f, 0.60f });
            RegisterTable("WOODSMANS_CARRY_WOOD_REDUCTION", "Executioner|20", "Executioner", 20, new float[] { 0.25f, 0.50f, 0.75f });
            RegisterTable("RENDING_RHYTHM_PER_STACK", "Executioner|30", "Executioner", 30, new float[] { 0.015f, 0.020f, 0.025f });
            RegisterTable("RENDING_RHYTHM_SPEED_PER_STACK", "Executioner|30", "Executioner", 30, new float[] { 0.015f, 0.020f, 0.025f });
            RegisterTable("RENDING_RHYTHM_DURATION", "Executioner|30", "Executioner", 30, new float[] { 8f, 10f, 12f });
            RegisterTable("HEMORRHAGE_PERCENT", "Executioner|40", "Executioner", 40, new float[] { 0.010f, 0.015f, 0.020f });
            RegisterTable("SPEAR_RECALL_TIMEOUT", "Lancer|20", "Lancer", 20, new float[] { 6f, 4f, 2f });
            // This is set only after every table perk is in. A throw partway leaves it false, and
            // the next call runs the whole seed again, config binding included.
            _seedDone = true;

            int durations = Perks.Values.Count(p => p.Rule == StarRule.Duration);
            int capped = Perks.Values.Count(p => p.Rule == StarRule.Capped);
            Jotunn.Logger.LogInfo("[Stars] star levels enabled: " + Perks.Count + " rankable perk(s) ("
                + durations + " duration, " + capped + " capped), " + PointsPerCycle + " point(s) per cycle, max rank " + MaxRank + ".");
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Stars] initialize failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds the three settings to the mod's ConfigSync so the server's values reach every client.
    /// If it cannot be reached the star settings simply stay local.
    /// </summary>
    private static void SyncWithServer()
    {
        try
        {
            // The mod's private static ClassSync field is read by name. If it is missing, the
            // settings stay local without any log line, because only exceptions are logged.
            System.Reflection.FieldInfo syncField = typeof(ClassObeliskMod).GetField(
                "ClassSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            ConfigSync sync = syncField != null ? syncField.GetValue(null) as ConfigSync : null;
            if (sync == null) return;
            sync.AddConfigEntry(_enabled);
            sync.AddConfigEntry(_pointsPerCycle);
            sync.AddConfigEntry(_maxRank);
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Stars] server sync failed, star settings stay local: " + ex.Message);
        }
    }

    /// <summary>A rankable perk whose ranks read from a fixed table, scaled by its configured value.</summary>
    public static void RegisterTable(string perkId, string groupId, string className, int level, float[] values)
    {
        Register(perkId, groupId, className, StarRule.Steps, 0f, level);
        StarPerkDef def;
        if (Perks.TryGetValue(perkId, out def)) def.Table = values;
    }

    /// <summary>The table value at <paramref name="rank"/>, scaled by how the base differs from the perk's default.</summary>
    private static float FromTable(StarPerkDef def, int rank, float baseValue)
    {
        // The table is authored against the default; a changed config scales it proportionally.
        float configRef = PerkConfig.DefaultFloat(def.PerkId, def.Table[0]);
        // The table is used unscaled when the reference is zero or negative, so a division by zero
        // is avoided. For example, with a reference of 0.08 and a configured 0.12 the scale is
        // 1.5, and rank 2 of {0.08, 0.16, 0.24} reads 0.24.
        float scale = configRef > 0f ? baseValue / configRef : 1f;
        return FromTable(def, rank) * scale;
    }
    private static float FromTable(StarPerkDef def, int rank)
    {
        // The rank is clamped onto the table. With a 3-entry table, rank 0 or 1 reads index 0 and
        // rank 5 reads index 2.
        return def.Table[Math.Max(0, Math.Min(rank, def.Table.Length) - 1)];
    }

    /// <summary>
    /// Registers (or replaces) a rankable perk and adds it to its group. <paramref name="level"/> is the
    /// class level the perk unlocks at; 0 = unlocked from the start.
    /// </summary>
    public static void Register(string perkId, string groupId, string className, StarRule rule, float cap, int level)
    {
        // groupId must be non-null, because a Dictionary lookup throws on a null key and the catch
        // in Initialize would abort the seed.
        if (String.IsNullOrEmpty(perkId) || String.IsNullOrEmpty(className)) return;
        Perks[perkId] = new StarPerkDef { PerkId = perkId, ClassName = className, Rule = rule, Cap = cap, Level = level, Group = groupId };

        // One card member per group-referenced key. Several gates may share a group; the card then
        // unlocks at the LOWEST member gate.
        StarGroupDef g;
        if (!Groups.TryGetValue(groupId, out g))
        {
            g = new StarGroupDef { GroupId = groupId, ClassName = className, Level = level };
            Groups[groupId] = g;
        }
        // Only positive levels lower the gate. A group first created by a level-0 key takes the
        // next member's gate, for example 0 then 20 gives 20. Members at 20 and then 10 give 10.
        if (level > 0 && (g.Level <= 0 || level < g.Level)) g.Level = level;
        // Keys is a list, so the same id registered twice in one group is listed twice. Migration
        // tolerates this because the second pass finds the key already at 0.
        g.Keys.Add(perkId);
    }

    /// <summary>Friendly name and authored level for a group.</summary>
    public static void SetPerkName(string groupId, string displayName, int level)
    {
        if (String.IsNullOrEmpty(groupId) || String.IsNullOrEmpty(displayName)) return;
        GroupNames[groupId] = displayName;
        StarGroupDef g;
        if (!Groups.TryGetValue(groupId, out g))
        {
            // The class name comes first in a group id; take the part before the bar.
            string className = groupId.Contains("|") ? groupId.Substring(0, groupId.IndexOf('|')) : groupId;
            g = new StarGroupDef { GroupId = groupId, ClassName = className, Level = level };
            Groups[groupId] = g;
        }
        // Only fills a missing gate and never overrides one set by Register.
        if (g.Level <= 0) g.Level = level;
    }
    public static string GetGroupName(string groupId)
    {
        string name;
        return groupId != null && GroupNames.TryGetValue(groupId, out name) ? name : groupId;
    }
    public static bool HasRankableValues(string groupId)
    {
        StarGroupDef def;
        // SetPerkName can create a group with no keys. Such a group has a name but nothing to
        // rank.
        return groupId != null && Groups.TryGetValue(groupId, out def) && def.Keys.Count > 0;
    }
    public static IEnumerable<string> RankableGroupsFor(string className)
    {
        // Sorted by group id with the default string comparer, while the class match itself
        // ignores case.
        return Groups.Values.Where(g => string.Equals(g.ClassName, className, StringComparison.OrdinalIgnoreCase)).Select(g => g.GroupId).OrderBy(k => k);
    }
    // No level means unlocked from the start.
    public static int GetGroupLevel(string groupId)
    {
        StarGroupDef def;
        // Unknown groups read as level 0, so IsGroupUnlocked treats them as open.
        return groupId != null && Groups.TryGetValue(groupId, out def) ? def.Level : 0;
    }

    // -------- character-state migration --------
    // Rank used to belong to the perk key; it belongs to the group now. Old saves carry their ranks
    // on the keys, and those are folded onto the group once per character and class in a session.

    /// <summary>The rank that drives scaling - the one place that reads a group's rank.</summary>
    public static int GetGroupRank(Player player, string className, string groupId)
    {
        if (player == null) return 0;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        return data == null ? 0 : GetGroupRank(data, className, groupId);
    }
    private static int GetGroupRank(PlayerClassData data, string className, string groupId)
    {
        MigrateLegacyRanks(data, className);
        int rank = data.GetStarRank(className, groupId);
        if (rank > 0) return rank;
        // The group's gate has to be open before the free rank is handed out - a character below the
        // lowest key gate of a group never gets a rank on it.
        int group = GetGroupLevel(groupId);
        // This read writes. An open group with no stored rank is saved at rank 1, so every caller
        // of GetGroupRank can change saved data.
        if (group <= 0 || data.GetClassLevel(className) >= group) { data.SetStarRank(className, groupId, 1); return 1; }
        return 0;
    }

    /// <summary>Folds key ranks onto their group, once per character in a session, then refunds if overspent.</summary>
    private static void MigrateLegacyRanks(PlayerClassData data, string className)
    {
        // Returning before the mark matters here. A call made before the registry is seeded leaves
        // the class unmarked, so it still migrates once groups exist.
        if (data == null || className == null || Groups.Count == 0) return;
        // The class is marked done before any folding. RefundIfOverspent calls GetSpentPoints,
        // which calls back into this method, and the mark makes that inner call return at once
        // instead of folding again. It also means a fold that throws partway is not retried this
        // session.
        HashSet<string> done = MigratedClasses.GetOrCreateValue(data);
        if (!done.Add(className)) return;
        bool folded = false;
        foreach (StarGroupDef def in Groups.Values)
        {
            if (!string.Equals(def.ClassName, className, StringComparison.OrdinalIgnoreCase)) continue;
            int rank = data.GetStarRank(className, def.GroupId);
            foreach (string key in def.Keys)
            {
                int entry = data.GetStarRank(className, key);
                if (entry <= 0) continue;
                // The group keeps the highest of its own rank and its keys' ranks. For example,
                // keys at 3 and 2 with the group at 0 give the group 3, which costs 2 points. Each
                // key is then zeroed so it is never folded twice.
                rank = Math.Max(rank, entry);
                data.SetStarRank(className, key, 0);
                folded = true;
            }
            if (rank > 0) data.SetStarRank(className, def.GroupId, rank);
        }
        // The refund runs only when a key was actually folded, so an ordinary overspend found at
        // another time is left alone.
        if (folded) RefundIfOverspent(data, className);
    }
    public static bool IsGroupUnlocked(Player player, string className, string groupId)
    {
        int level = GetGroupLevel(groupId);
        if (level <= 0) return true;
        if (player == null) return false;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        return data != null && data.GetClassLevel(className) >= level;
    }
    public static int GetPerkLevel(string perkId)
    {
        StarPerkDef def;
        return perkId != null && Perks.TryGetValue(perkId, out def) ? def.Level : 0;
    }
    public static bool IsPerkUnlocked(Player player, string className, string perkId)
    {
        // A key's own gate can be higher than its group's gate, which is the lowest of its
        // members.
        int level = GetPerkLevel(perkId);
        if (level <= 0) return true;
        if (player == null) return false;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        return data != null && data.GetClassLevel(className) >= level;
    }
    public static bool IsRankable(string perkId)
    {
        return perkId != null && Perks.ContainsKey(perkId);
    }
    public static IEnumerable<string> RankablePerksFor(string className)
    {
        return Perks.Values.Where(p => string.Equals(p.ClassName, className, StringComparison.OrdinalIgnoreCase)).Select(p => p.PerkId);
    }

    /// <summary>How many times `base` an amplified value is. 1 = base, MaxRank = fully spent.</summary>
    public static int MultiplierForRank(int rank)
    {
        if (rank <= 1) return 1;
        // For example, rank 2 gives 2, and rank 3 gives 3 only when MaxRank allows it.
        return Math.Min(rank, Math.Max(1, MaxRank));
    }

    /// <summary>Multipliers applied to Diminishing perks at ranks 2 and 3.</summary>
    private static float DiminishingFactor(int rank)
    {
        switch (rank)
        {
            case 2: return 1.35f;
            case 3: return 1.70f;
            default: return 1f;
        }
    }

    private static float DurationFactor(int rank)
    {
        switch (rank)
        {
            case 2: return 1.50f;
            case 3: return 2.00f;
            default: return 1f;
        }
    }

    public static string DebugScaled(string perkId, float baseValue)
    {
        float scaled = Scale(perkId, baseValue);
        StarPerkDef def;
        string rule = Perks.TryGetValue(perkId, out def) ? def.Rule.ToString() : "unregistered";
        return perkId + " rule=" + rule + " base=" + baseValue.ToString("0.###") + " scaled=" + scaled.ToString("0.###") + " factor=" + (scaled / baseValue).ToString("0.###");
    }

    public static float ScaleAtRank(string perkId, float baseValue, int rank)
    {
        if (!Enabled || String.IsNullOrEmpty(perkId)) return baseValue;
        StarPerkDef def;
        if (!Perks.TryGetValue(perkId, out def)) return baseValue;
        // Rank 0 reads as rank 1. The card asks for rank 3 even when MaxRank is 2, and then shows
        // the rank-2 value twice.
        rank = Math.Max(1, Math.Min(rank, MaxRank));
        // A table overrides the rule completely, so Steps and the cap never apply to table perks.
        // Rank 1 also comes from the table, not from baseValue.
        if (def.Table != null) return FromTable(def, rank, baseValue);
        if (rank <= 1) return baseValue;

        float star;
        // The saved share multiplies with the rank. For example, base 0.8 gives 0.6 at rank 2 and
        // 0.4 at rank 3, and base 0.5 at rank 3 floors at 0.
        if (def.Rule == StarRule.Discount) star = Mathf.Max(0f, 1f - (1f - baseValue) * rank);
        else if (def.Rule == StarRule.Descending) star = baseValue * ((float)(MaxRank - rank + 1) / MaxRank);
        else if (def.Rule == StarRule.Duration) star = baseValue * DurationFactor(rank);
        else if (def.Rule == StarRule.Diminishing) star = baseValue * DiminishingFactor(rank);
        else if (def.Rule == StarRule.Steps)
        {
            // Linear from baseValue (no star) up to the endpoint (fully spent).
            int steps = Math.Max(1, MaxRank - 1);
            float endpoint = def.Cap > 0 ? def.Cap : baseValue;
            // For example, MaxRank 3, base 0.2 and cap 0.5 give 0.2, 0.35 and 0.5. With no
            // positive cap the endpoint is the base, so the value stays flat.
            star = baseValue + (endpoint - baseValue) * ((rank - 1f) / steps);
        }
        else star = baseValue * MultiplierForRank(rank);

        // Here every rule except Steps is clipped at a positive cap. For Steps the cap is the
        // endpoint instead.
        if (def.Cap > 0 && def.Rule != StarRule.Steps) star = Math.Min(star, def.Cap);
        return star;
    }

    /// <summary>The card's grid as data: one entry per perk of the group with its column, row label and
    /// "rank 1 > rank 2 > rank 3" values, ordered by the grid's column order.</summary>
    public static List<RankValue> DescribeRankList(string group)
    {
        List<RankValue> rows = new List<RankValue>();
        foreach (StarPerkDef def in Perks.Values.Where(p =>
            string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PerkId, StringComparer.Ordinal))
        {
            bool venom = def.PerkId == "MAX_POISON_STACKS";
            // A perk configured at zero has nothing to show, unless it is an opt-in integer perk.
            float configured = venom
                ? PerkConfig.RawInt(def.PerkId, 3)
                : def.Table != null
                    ? PerkConfig.RawFloat(def.PerkId, def.Table[0])  // the row's floor, whatever it is
                    : PerkConfig.RawFloat(def.PerkId, 0f);
            // A perk at zero is hidden, unless IntegerKeyDefaults supplies a value to show in its
            // place. For example, SPEAR_STORM_MAX_STACKS is shown as if set to 5.
            if (Math.Abs(configured) < 0.00001f)
            {
                float floor;
                if (!IntegerKeyDefaults.TryGetValue(def.PerkId, out floor)) continue;
                configured = floor;
            }
            string unit = UnitFor(def.PerkId, configured);
            string values = venom
                ? VenomStackCapAtRank(1) + " > " + VenomStackCapAtRank(2) + " > " + VenomStackCapAtRank(3)
                : Number(ScaleAtRank(def.PerkId, configured, 1), unit) + " > " + Number(ScaleAtRank(def.PerkId, configured, 2), unit)
                    + " > " + Number(ScaleAtRank(def.PerkId, configured, 3), unit);

            KeyValuePair<string, string> place;
            if (!GridPlace.TryGetValue(def.PerkId, out place))
                place = new KeyValuePair<string, string>(LabelFor(def.PerkId), "");
            rows.Add(new RankValue { Column = place.Key, Row = place.Value, Values = values });
        }
        // Family columns by spreadsheet position, the overflow family after them in first-seen order.
        return rows.OrderBy(v => { int orderIndex = Array.IndexOf(GridColumnOrder, v.Column); return orderIndex >= 0 ? orderIndex : 100; }).ToList();
    }

    public struct RankValue { public string Column; public string Row; public string Values; }

    public static string DescribeRanks(string group)
    {
        List<string> parts = new List<string>();
        foreach (StarPerkDef def in Perks.Values.Where(p =>
            string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PerkId, StringComparer.Ordinal))
        {
            if (def.PerkId == "MAX_POISON_STACKS") { parts.Add(LabelFor(def.PerkId) + " " + VenomStackCapAtRank(1) + " > " + VenomStackCapAtRank(2) + " > " + VenomStackCapAtRank(3)); continue; } // Stacks are whole numbers
            float configured = def.Table != null ? PerkConfig.RawFloat(def.PerkId, def.Table[0]) : PerkConfig.RawFloat(def.PerkId, 0f);
            if (Math.Abs(configured) < 0.00001f) // dormant at its configured value
            {
                float floor;
                if (!IntegerKeyDefaults.TryGetValue(def.PerkId, out floor)) continue;
                configured = floor;
            }
            string unit = UnitFor(def.PerkId, configured);
            string one = Number(ScaleAtRank(def.PerkId, configured, 1), unit);
            string two = Number(ScaleAtRank(def.PerkId, configured, 2), unit);
            string three = Number(ScaleAtRank(def.PerkId, configured, 3), unit);
            parts.Add(LabelFor(def.PerkId) + " " + one + " > " + two + " > " + three);
        }
        return string.Join("    ", parts.ToArray());
    }
    /// <summary>Poison stacks a target can hold at a rank (1-3), never above the configured maximum.</summary>
    internal static int VenomStackCap(int rank)
    {
        // For example, rank 3 with a configured maximum of 2 gives 2, and rank 0 counts as 1.
        return Math.Min(Mathf.Clamp(rank, 1, 3), PerkConfig.MAX_POISON_STACKS_v);
    }

    private static int VenomStackCapAtRank(int rank)
    {
        rank = Math.Min(rank, MaxRank);
        // The indexer throws when the key is not registered. It is only reached from paths that
        // already found MAX_POISON_STACKS in Perks.
        var def = Perks["MAX_POISON_STACKS"];
        int cfg = PerkConfig.RawInt(def.PerkId, 3);
        // With the default of 3 this shows 1 > 2 > 3. A configured maximum of 1 still shows 1 > 2
        // > 2, because ScaleIntAtRank doubles it at rank 2.
        return Math.Min(rank, ScaleIntAtRank(def, cfg, rank));
    }

    private static string UnitFor(string perkId, float baseValue)
    {
        if (PercentPointKeys.Contains(perkId)) return "pt";
        if (perkId.EndsWith("_DURATION") || perkId.EndsWith("_TTL") || perkId.EndsWith("_WINDOW")
            || perkId.EndsWith("_TIMEOUT")) return "s";
        if (perkId.EndsWith("_DISTANCE") || perkId.EndsWith("_RADIUS") || perkId.EndsWith("_RANGE")) return "m";
        if (perkId.EndsWith("_STACKS")) return "";
        // The unit comes from the rank-1 value and is reused for every rank. A base of 0.6 doubled
        // still prints as a percent, "120%".
        if (baseValue >= 1f)
        {
            // Speed, velocity and multiplier keys of 1 or more read as "+X%" over normal.
            if (perkId.EndsWith("_VELOCITY") || perkId.EndsWith("_MULT") || perkId.EndsWith("_SPEED")) return "+";
        }
        // Fraction keys read as percent even at 1 or more, because this check runs before the 0..1
        // range check.
        if (FractionKeys.Contains(perkId)) return "%";
        if (baseValue > 0.0f && baseValue < 1.0f) return "%";
        return "";   // plain multiplier: the value alone is self-describing
    }
    private static string LabelFor(string perkId)
    {
        string label;
        if (LabelOverrides.TryGetValue(perkId, out label)) return label;
        string s = perkId;
        foreach (string suffix in LabelSuffixes)
            if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { s = s.Substring(0, s.Length - suffix.Length); break; }
        string[] words = s.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (string w in words)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(char.ToUpperInvariant(w[0])); sb.Append(w.Substring(1).ToLowerInvariant());
        }
        // An id that is nothing but a suffix leaves no words and falls back to the raw id.
        // RemoveEmptyEntries keeps w[0] from indexing an empty word.
        return sb.Length > 0 ? sb.ToString() : perkId;
    }
    private static string Number(float value, string unit)
    {
        // For example, 0.25 prints "25%", 1.35 with "+" prints "+35%", and 2.96 plain prints "3".
        // Values more than 0.05 from a whole number keep one decimal, 2.34 giving "2.3", in the
        // current culture's format.
        if (unit == "%") return (value * 100f).ToString("0.#") + "%";
        if (unit == "pt") return Mathf.RoundToInt(value) + "%";
        if (unit == "+") return "+" + ((value - 1f) * 100f).ToString("0.#") + "%";
        string u = (unit == "s" || unit == "m") ? Loc.Unit(unit) : "";
        if (Math.Abs(value - Mathf.Round(value)) < 0.05f) return Mathf.RoundToInt(value) + u;
        return (Mathf.Round(value * 10f) / 10f).ToString("0.#") + u;
    }

    public static string IconNameForGroup(string group)
    {
        string name = GetGroupName(group);
        // A null group has no name, so there is no icon.
        if (String.IsNullOrEmpty(name)) return null;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        System.Text.RegularExpressions.Regex normalize = new System.Text.RegularExpressions.Regex("_+");
        string normalized = normalize.Replace(sb.ToString(), "_").Trim('_');
        // For example, "Arcane Surge" gives "perk_arcane_surge_128", which ArtOverrides then
        // points at "buff_arcane_surge_128". Runs of other characters collapse to one underscore,
        // and the underscores at the ends are trimmed.
        string key = "perk_" + normalized + "_128";
        string alias;
        return ArtOverrides.TryGetValue(key, out alias) ? alias : key;
    }

    public static float Scale(string perkId, float baseValue)
    {
        if (!Enabled || String.IsNullOrEmpty(perkId)) return baseValue;
        StarPerkDef def;
        if (!Perks.TryGetValue(perkId, out def)) return baseValue; // not rankable: call site stays byte-identical

        // The rank always comes from the local player's data, whoever the value is computed for.
        // When there is no local player the rank is 0, which reads as rank 1.
        int configRank = GetLocalRank(def.ClassName, def.Group);
        int rank = Math.Max(1, Math.Min(configRank, MaxRank));
        if (def.Table != null) return FromTable(def, Math.Max(1, Math.Min(rank, MaxRank)), baseValue);
        if (rank <= 1) return baseValue;
        float star;
        if (def.Rule == StarRule.Discount)
        {
            // The saved share (1 - base) grows with the rank; the multiplier never drops below zero.
            star = Mathf.Max(0f, 1f - (1f - baseValue) * rank);
        }
        else if (def.Rule == StarRule.Descending)
        {
            // Each rank above 1 takes one MaxRank-th of the base away.
            star = baseValue * ((float)(MaxRank - rank + 1) / MaxRank);
        }
        else if (def.Rule == StarRule.Duration)
        {
            star = baseValue * DurationFactor(Math.Min(rank, MaxRank));
        }
        else if (def.Rule == StarRule.Diminishing)
        {
            star = baseValue * DiminishingFactor(rank);
        }
        else if (def.Rule == StarRule.Steps)
        {
            int steps = Math.Max(1, MaxRank - 1);
            float endpoint = def.Cap > 0 ? def.Cap : baseValue;
            star = baseValue + (endpoint - baseValue) * ((Math.Min(rank, MaxRank) - 1f) / steps);
        }
        else star = baseValue * MultiplierForRank(rank);
        // Only Capped perks are clipped at their cap.
        if (def.Rule == StarRule.Capped && def.Cap > 0) star = Math.Min(star, def.Cap);
        return star;
    }

    /// <summary>
    /// Integer counterpart of <see cref="Scale"/>: the base times the rank multiplier, clipped at the
    /// cap for Capped perks.
    /// </summary>
    public static int ScaleInt(string perkId, int baseValue)
    {
        if (!Enabled || String.IsNullOrEmpty(perkId)) return baseValue;
        StarPerkDef def;
        if (!Perks.TryGetValue(perkId, out def)) return baseValue;
        int rank = Math.Max(1, Math.Min(GetLocalRank(def.ClassName, def.Group), MaxRank));
        return ScaleIntAtRank(def, baseValue, rank);
    }

    private static int ScaleIntAtRank(StarPerkDef def, int baseValue, int rank)
    {
        // Enabled is checked again because VenomStackCapAtRank calls this directly, without going
        // through ScaleInt.
        if (!Enabled || rank <= 1) return baseValue;
        int result = baseValue * MultiplierForRank(rank);
        // The cap is truncated to an int. For example, base 2 at rank 3 gives 6, and a cap of 5.9
        // clips it to 5.
        if (def.Rule == StarRule.Capped && def.Cap > 0) result = Math.Min(result, (int)def.Cap);
        return result;
    }

    // -------- client side --------


    private static int GetLocalRank(string className, string groupId)
    {
        try
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return 0;
            PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
            if (data == null) return 0;
            return GetGroupRank(data, className, groupId);
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Post-migration spend: ranks above 1 only. The 1 that unlocks a group is the free rank.</summary>
    public static int GetSpentPoints(PlayerClassData data, string className, out int spent)
    {
        spent = 0;
        if (data == null) return 0;
        MigrateLegacyRanks(data, className);
        foreach (string groupId in RankableGroupsFor(className))
        {
            int rank = data.GetStarRank(className, groupId);
            // Ranks 0 and 1 cost nothing and rank 3 costs 2. The stored rank is read directly, so
            // counting spend never hands out a free rank.
            spent += Math.Max(0, rank - 1);
        }
        return spent;
    }

    public static bool RefundIfOverspent(PlayerClassData data, string className)
    {
        if (data == null) return false;
        int spent;
        GetSpentPoints(data, className, out spent);
        // The product is taken as long because PointsPerBar may be as high as int.MaxValue. For
        // example, 3 cycles times int.MaxValue would overflow an int.
        if (spent <= (long)data.GetStarCycles(className) * PointsPerCycle) return false;
        // Overspent: every group of the class goes back to its free rank.
        foreach (string groupId in RankableGroupsFor(className))
            if (data.GetStarRank(className, groupId) > 1) data.SetStarRank(className, groupId, 1);
        return true;
    }

    /// <summary>Points the class may spend right now: banked minus already spent, never below zero.</summary>
    public static int GetAvailablePoints(PlayerClassData data, string className)
    {
        if (data == null) return 0;
        int spent;
        GetSpentPoints(data, className, out spent);
        long bank = (long)data.GetStarCycles(className) * PointsPerCycle;
        // Clamped into 0..int.MaxValue so that the long bank never wraps when it is cast back.
        // Spent ranks above the bank give 0, not a negative number.
        return (int)Math.Max(0L, Math.Min(int.MaxValue, bank - spent));
    }
    public static int GetAvailablePoints(Player player, string className)
    {
        if (player == null) return 0;
        return GetAvailablePoints(PlayerClassManager.GetPlayerData(player), className);
    }

    /// <summary>The stored rank as this machine knows it now.</summary>
    public static int GetRank(Player player, string className, string perkId)
    {
        if (player == null) return 0;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        // Stored value only, with no migration and no free rank. Keys read 0 once migrated, and an
        // unvisited group reads 0.
        return data != null ? data.GetStarRank(className, perkId) : 0;
    }

    public static IEnumerable<string> RankableClasses()
    {
        // Distinct compares case-sensitively, so two spellings of one class would be listed twice.
        return Perks.Values.Select(p => p.ClassName).Distinct().OrderBy(n => n);
    }

    public static bool TrySetRank(Player player, string className, string perkId, int rank, out string message)
    {
        message = null;
        if (player == null) { message = "no player"; return false; }
        StarGroupDef def;
        if (perkId == null || !Groups.TryGetValue(perkId, out def)) { message = "'" + perkId + "' is not rankable (not in the registry)"; return false; }
        if (def.Keys.Count == 0) { message = "'" + GetGroupName(perkId) + "' has no numeric value to rank"; return false; }
        if (!string.Equals(def.ClassName, className, StringComparison.OrdinalIgnoreCase)) { message = "'" + perkId + "' belongs to " + def.ClassName + ", not " + className; return false; }
        if (rank < 0 || rank > MaxRank) { message = "rank out of range 0.." + MaxRank; return false; }
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        if (data == null) { message = "no class data"; return false; }
        if (!IsGroupUnlocked(player, className, perkId))
        {
            message = "'" + perkId + "' is still undiscovered - it unlocks at class level " + def.Level;
            return false;
        }
        // This read may first store the free rank 1. The points check below sees that state.
        int before = GetGroupRank(player, className, perkId);
        // Only ranks above 1 cost points. Going from 1 to 3 needs 2 points, and lowering gives a
        // negative number that is always allowed. Rank 0 is accepted.
        int spendingMore = Math.Max(0, rank - 1) - Math.Max(0, before - 1);
        if (spendingMore > 0 && spendingMore > GetAvailablePoints(data, className))
        {
            message = "not enough points: need " + spendingMore + ", have " + GetAvailablePoints(data, className);
            return false;
        }
        // perkId is a group id here, so the rank is stored under the group, as GetGroupRank reads
        // it.
        data.SetStarRank(className, perkId, rank);
        message = className + "." + perkId + ": " + before + " -> " + rank + " (" + GetAvailablePoints(data, className) + " point(s) left)";
        Jotunn.Logger.LogInfo("[Stars] " + message);
        // Every accepted change is reported, so the server's store follows the client.
        ReportToServer();
        return true;
    }

    /// <summary>
    /// Class XP above the cumulative requirement of the class's current level (counted up to 50).
    /// </summary>
    public static float GetSpareXp(Player player, string className)
    {
        if (player == null) return 0f;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        if (data == null) return 0f;
        // The level is capped at 50 before the requirement is looked up, so XP beyond a full bar
        // counts as spare.
        float needed = XPCurveHelper.GetTotalXPForLevel(Math.Min(data.GetClassLevel(className), 50));
        return Math.Max(0f, data.GetClassXP(className) - needed);
    }

    /// <summary>
    /// Spends <see cref="ResetCostXp"/> spare XP to take every ranked group of the class back to rank 1.
    /// Refuses when the spare XP is short or nothing is ranked.
    /// </summary>
    public static bool TryResetClass(Player player, string className, out string message)
    {
        message = null;
        if (player == null) { message = "no player"; return false; }
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        if (data == null) { message = "no class data"; return false; }
        float spare = GetSpareXp(player, className);
        if (spare < ResetCostXp) { message = "reset costs " + ResetCostXp + " XP and only " + (int)spare + " is spare"; return false; }
        int cleared = 0;
        foreach (string perkId in RankableGroupsFor(className))
        {
            if (GetGroupRank(player, className, perkId) > 1)
            {
                data.SetStarRank(className, perkId, 1);
                cleared++;
            }
        }
        // XP is only taken when at least one group was lowered.
        if (cleared == 0) { message = "nothing to reset"; return false; }
        // Spare was at least ResetCostXp, so taking it off keeps XP at or above the level's
        // requirement. For example, a requirement of 5000 and 6200 XP leave 5200 XP with 200
        // spare. XP is written straight into classXP rather than through AddClassXP.
        data.classXP[className] = Math.Max(0f, data.GetClassXP(className) - ResetCostXp);
        ReportToServer();
        message = "reset " + cleared + " perk(s) for " + ResetCostXp + " XP (" + (int)GetSpareXp(player, className) + " XP spare, " + GetAvailablePoints(data, className) + " point(s) back)";
        Jotunn.Logger.LogInfo("[Stars] " + className + ": " + message);
        return true;
    }

    /// <summary>Logs a completed 1-50 cycle of a class and the points earned in total.</summary>
    public static void OnCycleCompleted(string className, int totalCycles)
    {
        try
        {
            Jotunn.Logger.LogInfo("[Stars] " + className + " completed cycle " + totalCycles + " — " + (totalCycles * PointsPerCycle) + " point(s) earned in total.");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Drops reports from machines that have left the session. Also resets the store when the network
    /// context changes (new session), since a UID from a previous session means nothing any more.
    /// </summary>
    private static void PruneServerRanks()
    {
        // A different ZRoutedRpc instance means a new session, and every UID recorded under the
        // old one is dropped.
        if (!object.ReferenceEquals(_rankSession, ZRoutedRpc.instance)) { _serverRanks.Clear(); _rankSession = ZRoutedRpc.instance; }
        // The host's own UID is kept so that a listen server's self-report survives.
        HashSet<long> present = new HashSet<long> { ZNet.GetUID() };
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer != null) present.Add(peer.m_uid);
        // The keys are copied first because removing entries while enumerating the dictionary
        // throws.
        foreach (long uid in _serverRanks.Keys.ToArray()) if (!present.Contains(uid)) _serverRanks.Remove(uid);
    }

    /// <summary>
    /// Server side of the report: replaces the sender's stored ranks with the reported ones, each
    /// checked against the registry and clamped to the rank range.
    /// </summary>
    public static void AcceptRankReport(long sender, long playerId, string payload)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            PruneServerRanks();
            // A report only counts if ITS SENDER is on this session - either a client on the peer
            // list, or this very machine when it is the listen server reporting to itself. Anything
            // else is a stale message from a previous session, and its UID means nothing now.
            if (sender != ZNet.GetUID() && !ZNet.instance.GetPeers().Any(p => p != null && p.m_uid == sender)) return;
            Dictionary<string, int> store = GetServerStore(sender);
            // A report replaces everything on record for that sender, so an empty payload wipes
            // the sender's store.
            store.Clear();
            int accepted = 0, rejected = 0;
            if (!String.IsNullOrEmpty(payload))
            {
                foreach (string part in payload.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // CLASS|GROUP|RANK
                    int dash = part.IndexOf('|'), end = part.LastIndexOf('|');
                    // Rejected when the class is empty, the group is empty, there is only one bar
                    // (end equals dash), or nothing follows the last bar.
                    if (dash <= 0 || end <= dash + 1 || end == part.Length - 1) { rejected++; continue; }
                    string cls = part.Substring(0, dash), perkId = part.Substring(dash + 1, end - dash - 1);
                    int rank;
                    if (!int.TryParse(part.Substring(end + 1), out rank)) { rejected++; continue; }
                    StarGroupDef def;
                    if (!Groups.TryGetValue(perkId, out def) || def.Keys.Count == 0 || !String.Equals(def.ClassName, cls, StringComparison.OrdinalIgnoreCase)) { rejected++; continue; }
                    // An out-of-range rank is still stored after clamping, and it counts as both
                    // accepted and rejected. A reported 5 with MaxRank 3 is kept as 3.
                    int clamped = Math.Max(0, Math.Min(MaxRank, rank));
                    if (clamped != rank) rejected++;
                    store[cls + "|" + perkId] = clamped;
                    accepted++;
                }
            }
            Jotunn.Logger.LogInfo("[Stars] rank report from " + sender + " for player " + playerId + ": " + accepted + " accepted, " + rejected + " clamped/rejected, " + store.Count + " rank(s) on record.");
        }
        catch (Exception ex) { Jotunn.Logger.LogError("[Stars] rank report failed: " + ex.Message); }
    }
    private static Dictionary<string, int> GetServerStore(long sender)
    {
        Dictionary<string, int> store;
        if (!_serverRanks.TryGetValue(sender, out store))
        {
            store = new Dictionary<string, int>();
            _serverRanks[sender] = store;
        }
        return store;
    }

    /// <summary>
    /// Sends this machine's own group ranks to the server as CLASS|GROUP|RANK entries.
    /// </summary>
    public static string ReportToServer()
    {
        try
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || ZRoutedRpc.instance == null) return "no player or no RPC";
            if (PlayerClassManager.GetPlayerData(pl) == null) return "no class data";
            List<string> entries = new List<string>();
            foreach (string cls in RankableClasses())
                foreach (string perkId in RankableGroupsFor(cls))
                {
                    int rank = GetGroupRank(pl, cls, perkId);
                    // Any unlocked group reads at least the free rank 1 here, so it is always
                    // reported. Only groups still gated are left out.
                    if (rank > 0) entries.Add(cls + "|" + perkId + "|" + rank);
                }
            string payload = string.Join(";", entries);
            // The method name must match the server's registration, and playerId and payload go in
            // the order AcceptRankReport takes them after the sender.
            ZRoutedRpc.instance.InvokeRoutedRPC("CO_SetStarRanks", pl.GetPlayerID(), payload);
            return "reported " + entries.Count + " rank(s)";
        }
        catch (Exception ex) { return "report failed: " + ex.Message; }
    }
    /// <summary>Debug: what the server is currently holding for this machine. Server-local state, so it is not logged.</summary>
    public static string DebugServerRanks()
    {
        if (Player.m_localPlayer == null) return "no player";
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return "server store unavailable on a client";
        PruneServerRanks();
        // Reads the store under this machine's own UID, so it only shows something on a host that
        // reported to itself.
        Dictionary<string, int> store = GetServerStore(ZNet.GetUID());
        List<string> entries = new List<string>();
        foreach (KeyValuePair<string, int> kv in store) entries.Add(kv.Key + "=" + kv.Value);
        entries.Sort();
        return "server store (" + store.Count + "): " + string.Join("; ", entries);
    }

    // -------- debug --------

    public static string DebugActivateClass(string className)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        object result = PlayerClassManager.ActivateClass(pl, className);
        return className + " activation=" + result + ", active=" + String.Join(",", data.activeClasses);
    }
    public static string DebugDeactivateClass(string className)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        PlayerClassManager.DeactivateClass(pl, className);
        return className + " deactivated, active=" + String.Join(",", data.activeClasses);
    }

    public static string DebugSetRank(string className, string perkId, int rank)
    {
        string message;
        bool ok = TrySetRank(Player.m_localPlayer, className, perkId, rank, out message);
        return (ok ? "ok: " : "refused: ") + message;
    }

    /// <summary>Debug: the cycle (and therefore point) count without playing a whole bar out.</summary>
    public static string DebugGrantCycles(string className, int cycles)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        // Sets the count rather than adding to it, and floors it at 0.
        data.SetStarCycles(className, Math.Max(0, cycles));
        return className + " cycles = " + data.GetStarCycles(className) + ", points available = " + GetAvailablePoints(data, className);
    }
    /// <summary>Debug: move a class to exactly a level (and just under its XP total), cycles untouched.</summary>
    public static string DebugSetLevel(string className, int level)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        int lvl = Math.Max(0, Math.Min(50, level));
        data.classLevels[className] = lvl;
        float total = XPCurveHelper.GetTotalXPForLevel(lvl);
        // Sits one XP under the level's total, or at 0 when that total is 0.
        data.classXP[className] = total > 0f ? total - 1f : 0f;
        return className + " level = " + lvl + ", xp = " + data.classXP[className];
    }
    /// <summary>Debug: add class XP through the real path (level-ups and overflow included) and report
    /// what it produced.</summary>
    public static string DebugAddXP(string className, float amount)
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        data.AddClassXP(className, amount);
        return className + " level = " + data.GetClassLevel(className) + ", xp = " + data.GetClassXP(className)
            + ", cycles = " + data.GetStarCycles(className) + ", points = " + GetAvailablePoints(data, className);
    }

    /// <summary>Debug: checks that the star fields survive a serialize/deserialize cycle.</summary>
    public static string DebugRoundTrip()
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData before = PlayerClassManager.GetPlayerData(pl);
        // PrepareForSerialization must run before ToJson, and RestoreFromSerialization after
        // FromJson, for the star fields to carry over.
        before.PrepareForSerialization();
        string json = UnityEngine.JsonUtility.ToJson(before, false);
        bool payloadHasStars = json.Contains("_starKeys") && json.Contains("_starRanks");
        PlayerClassData after = UnityEngine.JsonUtility.FromJson<PlayerClassData>(json);
        after.RestoreFromSerialization();
        return "payload has stars: " + payloadHasStars
            + " | round trip rank(Wizard/EITR_WEAVE) = " + after.GetStarRank("Wizard", "Wizard|10")
            + ", cycles(Wizard) = " + after.GetStarCycles("Wizard")
            + " | json bytes = " + json.Length;
    }

    /// <summary>Debug: the star state of the local player as JSON.</summary>
    public static string DebugState()
    {
        Player pl = Player.m_localPlayer;
        if (pl == null) return "no player";
        PlayerClassData data = PlayerClassManager.GetPlayerData(pl);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("{\"enabled\":").Append(Enabled ? "true" : "false");
        sb.Append(",\"rankablePerks\":").Append(Perks.Count);
        sb.Append(",\"pointsPerCycle\":").Append(PointsPerCycle);
        sb.Append(",\"maxRank\":").Append(MaxRank);
        sb.Append(",\"classes\":{");
        bool firstClass = true;
        foreach (string cls in RankableClasses())
        {
            if (!firstClass) sb.Append(',');
            firstClass = false;
            // Names are written unescaped, so the result only parses while class and group ids
            // hold no quotes or backslashes.
            sb.Append('"').Append(cls).Append("\":{\"cycles\":").Append(data.GetStarCycles(cls));
            sb.Append(",\"points\":").Append(GetAvailablePoints(data, cls));
            sb.Append(",\"ranks\":{");
            bool firstPerk = true;
            foreach (string groupId in RankableGroupsFor(cls))
            {
                if (!firstPerk) sb.Append(',');
                firstPerk = false;
                sb.Append('"').Append(groupId).Append("\":").Append(GetGroupRank(pl, cls, groupId));
            }
            sb.Append("}}");
        }
        sb.Append("}}");
        return sb.ToString();
    }

    public sealed class StarPerkDef
    {
        public string PerkId;
        public string ClassName;
        public StarRule Rule;
        public float Cap;
        public int Level;
        public string Group;
        /// <summary>
        /// When set, this replaces Rule and Cap for every rank.
        /// </summary>
        public float[] Table;
    }

    public sealed class StarGroupDef
    {
        public string GroupId;
        public string ClassName;
        /// <summary>
        /// The lowest positive gate among the members, where 0 means open from the start.
        /// </summary>
        public int Level;
        public readonly List<string> Keys = new List<string>();
    }
}
