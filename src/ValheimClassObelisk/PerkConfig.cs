/*
 * Declares every class-perk tuning value as a BepInEx config entry, offers each to ServerSync when
 * a ConfigSync is given, and serves the values back through lookups that put a runtime override
 * first, then the bound entry, then a literal default. Initialize must run first: it binds each
 * entry, hands it to ConfigSync and records it in ByName under its upper-case name. Until then, or
 * for any entry whose bind never ran, the _v getters return their built-in defaults and the name
 * lookups return the caller's fallback. Float, Int, Val and the numeric _v getters pass results
 * through ClassStarManager by key; RawFloat, RawInt, Flag and DefaultFloat do not.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Every perk threshold, bonus and duration as a BepInEx config entry. Server-synced.
    /// </summary>
    internal static class PerkConfig
    {
        /// <summary>
        /// Each public field holds the live entry once Initialize binds it. Before that, or when
        /// binding stopped early, it is null and only the literal default in its _v getter is used.
        /// Code that reads a field's Value directly, instead of through the _v getter, skips both
        /// overrides and ClassStarManager scaling.
        /// </summary>
        public static ConfigEntry<float> PRACTICED_AIM_DAMAGE_BONUS;
        public static ConfigEntry<float> MAGIC_SHOT_REFUND_CHANCE;
        /// <summary>
        /// The bound description ties this duration to Arrow Slinger, while Quick Crank takes
        /// QUICK_CRANK_DURATION, which is declared further down but bound right after this one in
        /// the Archer section.
        /// </summary>
        public static ConfigEntry<float> COMBAT_RHYTHM_DURATION;
        public static ConfigEntry<float> STORM_FLETCHING_LIGHTNING_PERCENT;
        public static ConfigEntry<float> DEADEYE_DAMAGE_BONUS;
        /// <summary>
        /// A distance in metres, 25 by default, unlike the neighbouring fractional bonuses. It is
        /// still a float read through Val, so it passes through ClassStarManager.Scale like the
        /// others.
        /// </summary>
        public static ConfigEntry<float> DEADEYE_RANGE_THRESHOLD;
        public static ConfigEntry<float> DEADEYE_RANGE_BONUS;
        public static ConfigEntry<float> COMBAT_RHYTHM_REDUCTION;
        public static ConfigEntry<float> CUTTHROAT_DAMAGE_BONUS;
        /// <summary>
        /// Holds a movement-speed baseline, not a perk bonus. Its description names it as the value
        /// the Silent Hands multiplier applies to and marks it for change only when crouch speed is
        /// altered elsewhere.
        /// </summary>
        public static ConfigEntry<float> VANILLA_BASE_CROUCH_SPEED;
        /// <summary>
        /// A multiplier around 1 rather than a fraction: 1.3 stands for 30% faster. Its config
        /// range of 1.24 to 1.36 is 20% either side of the 0.3 bonus part, not of the whole 1.3.
        /// </summary>
        public static ConfigEntry<float> SILENT_HANDS_CROUCH_SPEED_MULT;
        public static ConfigEntry<float> SILENT_HANDS_STAMINA_REDUCTION;
        public static ConfigEntry<float> ASSASSINATION_SPEED_BONUS;
        public static ConfigEntry<float> ASSASSINATION_DAMAGE_BONUS;
        public static ConfigEntry<float> ASSASSINATION_SPEED_DURATION;
        /// <summary>
        /// One of the seven int entries, along with the two Rending Rhythm and Hemorrhage counts,
        /// the Spear Storm cap, the Electrified discharge count and the Bloodwell threshold. It is
        /// read through the int Val overload, RawInt or Int, and the float lookups return their
        /// fallback for its name.
        /// </summary>
        public static ConfigEntry<int> MAX_POISON_STACKS;
        public static ConfigEntry<float> TWIST_KNIFE_DAMAGE_BONUS;
        public static ConfigEntry<float> TWIST_KNIFE_DAMAGE_REDUCTION;
        public static ConfigEntry<float> BARE_KNUCKLE_DAMAGE_BONUS;
        public static ConfigEntry<float> LIGHT_ON_FEET_STAMINA_REDUCTION;
        public static ConfigEntry<float> ONE_TWO_COMBO_DAMAGE_BONUS;
        /// <summary>
        /// Seconds, not a fraction. The bound description treats it as the idle time after which
        /// the unarmed combo resets.
        /// </summary>
        public static ConfigEntry<float> ONE_TWO_COMBO_RESET_WINDOW;
        public static ConfigEntry<float> ONE_TWO_COMBO_STAMINA_RESTORE;
        public static ConfigEntry<float> IRON_FIST_SPIRIT_PERCENT;
        public static ConfigEntry<float> RAGE_ATTACK_SPEED;
        public static ConfigEntry<float> RAGE_COOLDOWN;
        public static ConfigEntry<float> RAGE_DURATION;
        public static ConfigEntry<float> RAGE_DAMAGE_BONUS;
        public static ConfigEntry<float> SHIELD_WALL_BLOCK_POWER;
        public static ConfigEntry<float> SHIELD_WALL_STAMINA_REDUCTION;
        public static ConfigEntry<float> PERFECT_GUARD_STAGGER_BONUS;
        public static ConfigEntry<float> PERFECT_GUARD_EMPOWER_WINDOW;
        public static ConfigEntry<float> PERFECT_GUARD_STAMINA_RESTORE;
        public static ConfigEntry<float> THORNS_PIERCE_PERCENT;
        /// <summary>
        /// A damage total, not a fraction. Its default of 200 matches REVERB_SHOCKWAVE_DAMAGE's,
        /// but the two are bound and overridden separately.
        /// </summary>
        public static ConfigEntry<float> REVERB_DAMAGE_THRESHOLD;
        public static ConfigEntry<float> REVERB_SHOCKWAVE_DAMAGE;
        public static ConfigEntry<float> REVERB_COOLDOWN;
        public static ConfigEntry<float> REVERB_RANGE;
        /// <summary>
        /// An angle in degrees, default 45 and range 36 to 54. The bound description centres this
        /// cone on the player's facing.
        /// </summary>
        public static ConfigEntry<float> REVERB_ARC;
        public static ConfigEntry<float> REVERB_STAGGER_MULTIPLIER;
        public static ConfigEntry<float> BONEBREAKER_DAMAGE_BONUS;
        public static ConfigEntry<float> COLOSSUS_WEIGHT_REDUCTION;
        /// <summary>
        /// The four Cold Snap shares are separate entries keyed by hand count and attack weight.
        /// Their defaults are 0.1, 0.25, 0.5 and 0.25, so the two-handed heavy share is five times
        /// the one-handed light one.
        /// </summary>
        public static ConfigEntry<float> COLD_SNAP_1H_LIGHT;
        public static ConfigEntry<float> COLD_SNAP_1H_HEAVY;
        public static ConfigEntry<float> COLD_SNAP_2H_HEAVY;
        public static ConfigEntry<float> COLD_SNAP_2H_LIGHT;
        public static ConfigEntry<float> COLD_SNAP_RADIUS;
        public static ConfigEntry<float> COLD_STEEL_SHATTER_BONUS;
        /// <summary>
        /// Counts stacks but is a float entry, bound under the key "L40 Cold Steel Stacks To
        /// Freeze". RawInt and Int therefore return their fallback for this name, and the config
        /// accepts fractional values such as 4.5.
        /// </summary>
        public static ConfigEntry<float> COLD_STEEL_MAX_STACKS;
        public static ConfigEntry<float> COLD_STEEL_STACK_TIMEOUT;
        public static ConfigEntry<float> COLD_STEEL_FREEZE_DURATION;
        /// <summary>
        /// Seconds a boss stays frozen, default 1 against 3 for other targets. Its cooldown in the
        /// next field, 10 s by default, is measured from the freeze.
        /// </summary>
        public static ConfigEntry<float> COLD_STEEL_BOSS_FREEZE_DURATION;
        public static ConfigEntry<float> COLD_STEEL_BOSS_FREEZE_COOLDOWN;
        public static ConfigEntry<float> COLD_STEEL_SLOW_PER_STACK;
        public static ConfigEntry<float> COLD_STEEL_SLOW_LINGER;
        public static ConfigEntry<float> EARTHSHAKER_DAMAGE_BONUS;
        public static ConfigEntry<float> EARTHSHAKER_ATTACK_SPEED;
        public static ConfigEntry<float> EARTHSHAKER_DURATION;
        public static ConfigEntry<float> CHOPPERS_TRAINING_DAMAGE_BONUS;
        public static ConfigEntry<float> WOODSMANS_CARRY_WEIGHT_REDUCTION;
        /// <summary>
        /// Has no _v getter in this class. Initialize still registers it in ByName, so its value
        /// can be reached by name through Float or RawFloat.
        /// </summary>
        public static ConfigEntry<float> WOODSMANS_CARRY_WOOD_REDUCTION;
        /// <summary>
        /// Declared after the wood weight cut but bound before it, among the L10 settings. It has
        /// no _v getter and can be reached by name through Float or RawFloat.
        /// </summary>
        public static ConfigEntry<float> CHOPPERS_TRAINING_TREE_BONUS;
        public static ConfigEntry<float> RENDING_RHYTHM_PER_STACK;
        /// <summary>
        /// An int cap whose config range of 12 to 15 ends at its own default. The config file can
        /// lower the cap but never raise it above 15.
        /// </summary>
        public static ConfigEntry<int> RENDING_RHYTHM_MAX_STACKS;
        public static ConfigEntry<float> RENDING_RHYTHM_DURATION;
        public static ConfigEntry<float> RENDING_RHYTHM_SPEED_PER_STACK;
        public static ConfigEntry<float> HEMORRHAGE_PERCENT;
        public static ConfigEntry<float> HEMORRHAGE_DURATION;
        public static ConfigEntry<int> HEMORRHAGE_MAX_STACKS;
        /// <summary>
        /// An int count of bleed stacks added by one hit, range 2 to 4. It is distinct from
        /// HEMORRHAGE_MAX_STACKS, the per-target ceiling in the field above.
        /// </summary>
        public static ConfigEntry<int> HEMORRHAGE_STACKS_PER_HEAVY_HIT;
        public static ConfigEntry<float> EXECUTE_DAMAGE_BONUS;
        public static ConfigEntry<float> EXECUTE_LOW_HEALTH_BONUS;
        /// <summary>
        /// A health fraction. The bound description applies the execute bonus below it, so 0.4
        /// means under 40% of maximum health.
        /// </summary>
        public static ConfigEntry<float> EXECUTE_THRESHOLD;
        public static ConfigEntry<float> REACH_ADVANTAGE_DAMAGE_BONUS;
        /// <summary>
        /// The only bool entry bound here. It is therefore the only name for which Flag can return
        /// a config value rather than an override or the fallback.
        /// </summary>
        public static ConfigEntry<bool> BALANCED_GRIP_AUTO_EQUIP;
        public static ConfigEntry<float> SPEAR_RECALL_TIMEOUT;
        public static ConfigEntry<float> SPEAR_STORM_PER_STACK;
        public static ConfigEntry<int> SPEAR_STORM_MAX_STACKS;
        public static ConfigEntry<float> SPEAR_STORM_DURATION;
        public static ConfigEntry<float> STORMPOINT_LIGHTNING_PERCENT;
        public static ConfigEntry<float> IMPALING_MOMENTUM_BONUS;
        public static ConfigEntry<float> IMPALING_MOMENTUM_THROW_DISTANCE;
        public static ConfigEntry<float> ELECTRIFIED_DISCHARGE_MULTIPLIER;
        /// <summary>
        /// An int stack count whose bound description says it is never star-scaled. It still goes
        /// through ScaleInt in its getter, and the handling of this key is left to
        /// ClassStarManager.
        /// </summary>
        public static ConfigEntry<int> ELECTRIFIED_STACKS_TO_DISCHARGE;
        public static ConfigEntry<float> SPEAR_MASTERY_VELOCITY;
        public static ConfigEntry<float> BLADE_TRAINING_DAMAGE_BONUS;
        public static ConfigEntry<float> DUELIST_STAMINA_REDUCTION;
        public static ConfigEntry<float> RIPOSTE_1H_DAMAGE;
        public static ConfigEntry<float> RIPOSTE_2H_DAMAGE;
        public static ConfigEntry<float> RIPOSTE_2H_STAGGER;
        public static ConfigEntry<float> RIPOSTE_DURATION;
        public static ConfigEntry<float> SEARING_EDGE_FIRE_PERCENT;
        public static ConfigEntry<float> DANCING_STEEL_ATTACK_SPEED;
        public static ConfigEntry<float> DANCING_STEEL_PARRY_DAMAGE;
        public static ConfigEntry<float> DANCING_STEEL_PARRY_DURATION;
        public static ConfigEntry<float> FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS;
        public static ConfigEntry<float> BLOOD_FEAST_FOOD_HEALTH_BONUS;
        public static ConfigEntry<float> BLOOD_FEAST_REGEN_BONUS;
        public static ConfigEntry<float> BLOOD_PACT_BONUS;
        public static ConfigEntry<float> BLOOD_PACT_DURATION;
        /// <summary>
        /// A cost multiplier, not a bonus: 0.9 makes a 10 eitr cost 9 when multiplied. Its range of
        /// 0.72 to 1.08 allows values above 1.
        /// </summary>
        public static ConfigEntry<float> DARK_EFFICIENCY_EITR_MULT;
        /// <summary>
        /// An int charge count, range 3 to 5. Its description makes it the number of charges that
        /// trigger Sanguine Reclamation.
        /// </summary>
        public static ConfigEntry<int> BLOODWELL_THRESHOLD;
        public static ConfigEntry<float> HIGH_SACRIFICE_PERCENT_THRESHOLD;
        public static ConfigEntry<float> SANGUINE_RECLAMATION_LIFESTEAL_PERCENT;
        public static ConfigEntry<float> SANGUINE_RECLAMATION_DURATION;
        public static ConfigEntry<float> SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC;
        public static ConfigEntry<float> EITR_WEAVE_DAMAGE_BONUS;
        public static ConfigEntry<float> ARCANE_NOURISHMENT_FOOD_EITR_BONUS;
        public static ConfigEntry<float> ARCANE_SURGE_DURATION;
        public static ConfigEntry<float> ARCANE_SURGE_REGEN_BONUS;
        public static ConfigEntry<float> ARCANE_EFFICIENCY_EITR_MULT;
        public static ConfigEntry<float> ARCHMAGE_AURA_DURATION;
        /// <summary>
        /// The four Archmage thresholds are damage totals, one per element, with defaults of 500
        /// fire, 100 frost, 200 lightning and 100 poison.
        /// </summary>
        public static ConfigEntry<float> ARCHMAGE_THRESHOLD;
        public static ConfigEntry<float> ARCHMAGE_THRESHOLD_FROST;
        public static ConfigEntry<float> ARCHMAGE_THRESHOLD_LIGHTNING;
        public static ConfigEntry<float> ARCHMAGE_THRESHOLD_POISON;
        public static ConfigEntry<float> FROST_ARMOR_BONUS;
        public static ConfigEntry<float> IMMOLATION_AURA_DAMAGE;
        public static ConfigEntry<float> IMMOLATION_AURA_RADIUS;
        public static ConfigEntry<float> STORMSTRIDE_JUMP_BONUS;
        public static ConfigEntry<float> STORMSTRIDE_SPEED_BONUS;
        public static ConfigEntry<float> VERDANT_AURA_HEAL_PER_SEC;
        public static ConfigEntry<float> VERDANT_AURA_RADIUS;
        /// <summary>
        /// Declared at the end of the fields but bound in the Archer section, right after
        /// COMBAT_RHYTHM_DURATION.
        /// </summary>
        public static ConfigEntry<float> QUICK_CRANK_DURATION;
        /// <summary>
        /// A float even though it counts stacks, range 2.4 to 3.6. The bound description says it
        /// only affects how many charges are shown, not the damage-taken bonus.
        /// </summary>
        public static ConfigEntry<float> SHOCKED_MAX_STACKS;
        public static ConfigEntry<float> SHOCKED_DURATION;

        /// <summary>
        /// Runtime values keyed by the upper-case setting name. They win over the bound entry in
        /// every lookup except DefaultFloat. Values are boxed, and a lookup uses one only when its
        /// boxed type matches what that lookup reads, so an int stored under a float setting is
        /// skipped.
        /// </summary>
        private static readonly Dictionary<string, object> Overrides = new Dictionary<string, object>();
        /// <summary>
        /// Filled only by Initialize, one entry per upper-case name. Flag, DefaultFloat, RawFloat,
        /// RawInt and NameOf read it; Float and Int reach it through RawFloat and RawInt. A name
        /// missing here makes those lookups return the caller's fallback.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> ByName = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Reverse cache from an entry to its name, filled lazily by NameOf. Initialize does not
        /// touch it.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> Names = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Reads a bool by name. A boxed bool override comes first, then the ByName entry if it was
        /// bound as ConfigEntry&lt;bool&gt;, otherwise the fallback. No scaling is applied.
        /// Flag("BALANCED_GRIP_AUTO_EQUIP", false) returns the config value after Initialize and
        /// false before it. Flag("RAGE_DURATION", true) returns true, because that entry is a float
        /// and fails the type check.
        /// </summary>
        internal static bool Flag(string name, bool fallback)
        {
            object o;
            if (Overrides.TryGetValue(name, out o) && o is bool) return (bool)o;
            ConfigEntryBase e;
            if (ByName.TryGetValue(name, out e) && e is ConfigEntry<bool>) return ((ConfigEntry<bool>)e).Value;
            return fallback;
        }

        /// <summary>
        /// Returns the default given to Bind, not the current config value, and ignores overrides
        /// and scaling. DefaultValue is boxed, so int and bool entries and unbound names fail the
        /// float test and return the fallback. After Initialize, DefaultFloat("RAGE_DURATION", 0f)
        /// yields 10 even if the config file says 12.
        /// </summary>
        internal static float DefaultFloat(string name, float fallback)
        {
            ConfigEntryBase e;
            if (ByName.TryGetValue(name, out e) && e.DefaultValue is float) return (float)e.DefaultValue;
            return fallback;
        }

        // Unscaled value.
        internal static float RawFloat(string name, float fallback)
        {
            object o;
            // An override counts only if it was boxed as a float. SetOverride("RAGE_DURATION", 12)
            // stores an int, fails this test, and the bound value is returned instead.
            if (Overrides.TryGetValue(name, out o) && o is float) return (float)o;
            ConfigEntryBase e;
            // An entry bound as int fails the ConfigEntry<float> check and is not converted.
            // RawFloat("MAX_POISON_STACKS", 1f) returns 1f, not 3.
            if (ByName.TryGetValue(name, out e) && e is ConfigEntry<float>) return ((ConfigEntry<float>)e).Value;
            return fallback;
        }

        // Maps an entry back to the key it was bound under.
        internal static string NameOf(ConfigEntryBase entry)
        {
            // The first call for an entry scans ByName linearly and caches the match in Names, so
            // later calls for it are a single dictionary lookup. A null entry, or one that
            // Initialize never registered, returns null and is not cached, so each such call scans
            // again.
            if (entry != null) { string n; if (Names.TryGetValue(entry, out n)) return n; foreach (var kv in ByName) if (kv.Value == entry) { Names[entry] = kv.Key; return kv.Key; } } return null;
        }

        /// <summary>
        /// The int counterpart of RawFloat, also unscaled. The override must be a boxed int and the
        /// entry a ConfigEntry&lt;int&gt;. COLD_STEEL_MAX_STACKS and SHOCKED_MAX_STACKS are floats,
        /// so RawInt on their names returns the fallback.
        /// </summary>
        internal static int RawInt(string name, int fallback)
        {
            object o;
            if (Overrides.TryGetValue(name, out o) && o is int) return (int)o;
            ConfigEntryBase e;
            if (ByName.TryGetValue(name, out e) && e is ConfigEntry<int>) return ((ConfigEntry<int>)e).Value;
            return fallback;
        }

        /// <summary>
        /// Stores the value boxed as given and replaces any earlier override for that key. The key
        /// must be the upper-case name used by ByName and the _v getters, and the boxed type must
        /// match the setting (5f for a float, 5 for an int), or every lookup skips it. The config's
        /// AcceptableValueRange is not applied here, so an override can lie outside it.
        /// </summary>
        internal static void SetOverride(string key, object value) { Overrides[key] = value; }
        /// <summary>
        /// Drops all overrides at once. The next read of each setting falls back to its bound
        /// entry, or to the literal default when the field is null.
        /// </summary>
        internal static void ClearOverrides() { Overrides.Clear(); }

        /// <summary>
        /// Scaled read by name: RawFloat's order, then ClassStarManager.Scale under the same name.
        /// Because the entry comes from ByName, this also reaches settings that have no _v getter,
        /// such as WOODSMANS_CARRY_WOOD_REDUCTION and CHOPPERS_TRAINING_TREE_BONUS.
        /// </summary>
        internal static float Float(string name, float fallback)
        {
            return ClassStarManager.Scale(name, RawFloat(name, fallback));
        }

        /// <summary>
        /// Scaled int read by name through RawInt and ClassStarManager.ScaleInt. For a name bound
        /// as float, ScaleInt receives the fallback, not the config value.
        /// </summary>
        internal static int Int(string name, int fallback)
        {
            return ClassStarManager.ScaleInt(name, RawInt(name, fallback));
        }

        // An override beats a bound entry; without either the fallback is used.
        internal static float Val(string key, ConfigEntry<float> entry, float fallback)
        {
            object o;
            // Unlike RawFloat, this takes the entry object directly instead of looking it up in
            // ByName. A null entry, as before Initialize, selects the fallback. Example: with no
            // override and RAGE_DURATION bound at 10, v is 10 before scaling, and after
            // SetOverride("RAGE_DURATION", 12f) it is 12.
            float v = Overrides.TryGetValue(key, out o) && o is float ? (float)o : (entry != null ? entry.Value : fallback);
            // Scaling receives the key string, not the entry, so the key passed decides which
            // setting ClassStarManager.Scale is asked about.
            return ClassStarManager.Scale(key, v);
        }

        internal static int Val(string key, ConfigEntry<int> entry, int fallback)
        {
            object o;
            // The same order as the float overload, but the override must be a boxed int.
            // SetOverride("MAX_POISON_STACKS", 4f) is skipped and the bound value is used.
            int v = Overrides.TryGetValue(key, out o) && o is int ? (int)o : (entry != null ? entry.Value : fallback);
            // Ints go through ScaleInt rather than Scale, so the result stays a whole number.
            return ClassStarManager.ScaleInt(key, v);
        }

        internal static bool Val(string key, ConfigEntry<bool> entry, bool fallback)
        {
            object o;
            // Bools follow the same order as the numeric overloads but are returned without any
            // scaling call.
            return (Overrides.TryGetValue(key, out o) && o is bool) ? (bool)o : (entry != null ? entry.Value : fallback);
        }
        /// <summary>
        /// C# overload resolution picks the float, int and bool overloads for those entry types, so
        /// this generic version serves other ConfigEntry&lt;T&gt; types. If the value is a float or
        /// int at run time, it still goes through Scale or ScaleInt.
        /// </summary>
        internal static T Val<T>(string key, ConfigEntry<T> entry, T fallback)
        {
            object o;
            // The value is boxed into object so both branches share a type. For a reference T with
            // a null entry and a null fallback, v is null, neither type test matches, and null is
            // returned.
            object v = Overrides.TryGetValue(key, out o) && o is T ? o : (entry != null ? (object)entry.Value : fallback);
            if (v is float) return (T)(object)ClassStarManager.Scale(key, (float)v);
            if (v is int) return (T)(object)ClassStarManager.ScaleInt(key, (int)v);
            return (T)v;
        }

        /// <summary>
        /// Each _v getter passes its upper-case name, its field and a literal equal to the default
        /// Bind gives that entry. A read before Initialize, or after a failed bind left the field
        /// null, therefore matches a fresh config. The property caches nothing, so each read sees
        /// the entry's current value and any override.
        /// </summary>
        public static float PRACTICED_AIM_DAMAGE_BONUS_v { get { return Val("PRACTICED_AIM_DAMAGE_BONUS", PRACTICED_AIM_DAMAGE_BONUS, 0.07f); } }
        /// <summary>
        /// Worked example: with no override and the config at 0.18, Scale receives 0.18. After
        /// SetOverride("MAGIC_SHOT_REFUND_CHANCE", 0.2f) it receives 0.2, even though that is above
        /// the 0.12 to 0.18 config range.
        /// </summary>
        public static float MAGIC_SHOT_REFUND_CHANCE_v { get { return Val("MAGIC_SHOT_REFUND_CHANCE", MAGIC_SHOT_REFUND_CHANCE, 0.15f); } }
        public static float COMBAT_RHYTHM_DURATION_v { get { return Val("COMBAT_RHYTHM_DURATION", COMBAT_RHYTHM_DURATION, 6f); } }
        public static float STORM_FLETCHING_LIGHTNING_PERCENT_v { get { return Val("STORM_FLETCHING_LIGHTNING_PERCENT", STORM_FLETCHING_LIGHTNING_PERCENT, 0.12f); } }
        public static float DEADEYE_DAMAGE_BONUS_v { get { return Val("DEADEYE_DAMAGE_BONUS", DEADEYE_DAMAGE_BONUS, 0.15f); } }
        /// <summary>
        /// This is a distance in metres, yet it still passes through Scale, because every float
        /// getter here calls the float overload of Val.
        /// </summary>
        public static float DEADEYE_RANGE_THRESHOLD_v { get { return Val("DEADEYE_RANGE_THRESHOLD", DEADEYE_RANGE_THRESHOLD, 25f); } }
        public static float DEADEYE_RANGE_BONUS_v { get { return Val("DEADEYE_RANGE_BONUS", DEADEYE_RANGE_BONUS, 0.1f); } }
        public static float COMBAT_RHYTHM_REDUCTION_v { get { return Val("COMBAT_RHYTHM_REDUCTION", COMBAT_RHYTHM_REDUCTION, 0.25f); } }
        public static float CUTTHROAT_DAMAGE_BONUS_v { get { return Val("CUTTHROAT_DAMAGE_BONUS", CUTTHROAT_DAMAGE_BONUS, 0.07f); } }
        /// <summary>
        /// The baseline speed passes through Scale under its own key like any perk value. The
        /// Silent Hands multiplier is read separately from the next getter.
        /// </summary>
        public static float VANILLA_BASE_CROUCH_SPEED_v { get { return Val("VANILLA_BASE_CROUCH_SPEED", VANILLA_BASE_CROUCH_SPEED, 2f); } }
        public static float SILENT_HANDS_CROUCH_SPEED_MULT_v { get { return Val("SILENT_HANDS_CROUCH_SPEED_MULT", SILENT_HANDS_CROUCH_SPEED_MULT, 1.3f); } }
        public static float SILENT_HANDS_STAMINA_REDUCTION_v { get { return Val("SILENT_HANDS_STAMINA_REDUCTION", SILENT_HANDS_STAMINA_REDUCTION, 0.15f); } }
        public static float ASSASSINATION_SPEED_BONUS_v { get { return Val("ASSASSINATION_SPEED_BONUS", ASSASSINATION_SPEED_BONUS, 1.2f); } }
        public static float ASSASSINATION_DAMAGE_BONUS_v { get { return Val("ASSASSINATION_DAMAGE_BONUS", ASSASSINATION_DAMAGE_BONUS, 0.5f); } }
        public static float ASSASSINATION_SPEED_DURATION_v { get { return Val("ASSASSINATION_SPEED_DURATION", ASSASSINATION_SPEED_DURATION, 5f); } }
        /// <summary>
        /// The field is ConfigEntry&lt;int&gt;, so the int overload of Val runs and the result goes
        /// through ClassStarManager.ScaleInt, not Scale.
        /// </summary>
        public static int MAX_POISON_STACKS_v { get { return Val("MAX_POISON_STACKS", MAX_POISON_STACKS, 3); } }
        public static float TWIST_KNIFE_DAMAGE_BONUS_v { get { return Val("TWIST_KNIFE_DAMAGE_BONUS", TWIST_KNIFE_DAMAGE_BONUS, 0.15f); } }
        public static float TWIST_KNIFE_DAMAGE_REDUCTION_v { get { return Val("TWIST_KNIFE_DAMAGE_REDUCTION", TWIST_KNIFE_DAMAGE_REDUCTION, 0.1f); } }
        public static float BARE_KNUCKLE_DAMAGE_BONUS_v { get { return Val("BARE_KNUCKLE_DAMAGE_BONUS", BARE_KNUCKLE_DAMAGE_BONUS, 0.08f); } }
        public static float LIGHT_ON_FEET_STAMINA_REDUCTION_v { get { return Val("LIGHT_ON_FEET_STAMINA_REDUCTION", LIGHT_ON_FEET_STAMINA_REDUCTION, 0.1f); } }
        public static float ONE_TWO_COMBO_DAMAGE_BONUS_v { get { return Val("ONE_TWO_COMBO_DAMAGE_BONUS", ONE_TWO_COMBO_DAMAGE_BONUS, 0.5f); } }
        public static float ONE_TWO_COMBO_RESET_WINDOW_v { get { return Val("ONE_TWO_COMBO_RESET_WINDOW", ONE_TWO_COMBO_RESET_WINDOW, 4f); } }
        public static float ONE_TWO_COMBO_STAMINA_RESTORE_v { get { return Val("ONE_TWO_COMBO_STAMINA_RESTORE", ONE_TWO_COMBO_STAMINA_RESTORE, 0.05f); } }
        public static float IRON_FIST_SPIRIT_PERCENT_v { get { return Val("IRON_FIST_SPIRIT_PERCENT", IRON_FIST_SPIRIT_PERCENT, 0.1f); } }
        public static float RAGE_ATTACK_SPEED_v { get { return Val("RAGE_ATTACK_SPEED", RAGE_ATTACK_SPEED, 1.2f); } }
        public static float RAGE_COOLDOWN_v { get { return Val("RAGE_COOLDOWN", RAGE_COOLDOWN, 20f); } }
        public static float RAGE_DURATION_v { get { return Val("RAGE_DURATION", RAGE_DURATION, 10f); } }
        public static float RAGE_DAMAGE_BONUS_v { get { return Val("RAGE_DAMAGE_BONUS", RAGE_DAMAGE_BONUS, 0.1f); } }
        public static float SHIELD_WALL_BLOCK_POWER_v { get { return Val("SHIELD_WALL_BLOCK_POWER", SHIELD_WALL_BLOCK_POWER, 0.08f); } }
        public static float SHIELD_WALL_STAMINA_REDUCTION_v { get { return Val("SHIELD_WALL_STAMINA_REDUCTION", SHIELD_WALL_STAMINA_REDUCTION, 0.08f); } }
        public static float PERFECT_GUARD_STAGGER_BONUS_v { get { return Val("PERFECT_GUARD_STAGGER_BONUS", PERFECT_GUARD_STAGGER_BONUS, 0.2f); } }
        public static float PERFECT_GUARD_EMPOWER_WINDOW_v { get { return Val("PERFECT_GUARD_EMPOWER_WINDOW", PERFECT_GUARD_EMPOWER_WINDOW, 4f); } }
        public static float PERFECT_GUARD_STAMINA_RESTORE_v { get { return Val("PERFECT_GUARD_STAMINA_RESTORE", PERFECT_GUARD_STAMINA_RESTORE, 8f); } }
        public static float THORNS_PIERCE_PERCENT_v { get { return Val("THORNS_PIERCE_PERCENT", THORNS_PIERCE_PERCENT, 0.2f); } }
        public static float REVERB_DAMAGE_THRESHOLD_v { get { return Val("REVERB_DAMAGE_THRESHOLD", REVERB_DAMAGE_THRESHOLD, 200f); } }
        public static float REVERB_SHOCKWAVE_DAMAGE_v { get { return Val("REVERB_SHOCKWAVE_DAMAGE", REVERB_SHOCKWAVE_DAMAGE, 200f); } }
        public static float REVERB_COOLDOWN_v { get { return Val("REVERB_COOLDOWN", REVERB_COOLDOWN, 10f); } }
        public static float REVERB_RANGE_v { get { return Val("REVERB_RANGE", REVERB_RANGE, 10f); } }
        public static float REVERB_ARC_v { get { return Val("REVERB_ARC", REVERB_ARC, 45f); } }
        public static float REVERB_STAGGER_MULTIPLIER_v { get { return Val("REVERB_STAGGER_MULTIPLIER", REVERB_STAGGER_MULTIPLIER, 2.5f); } }
        public static float BONEBREAKER_DAMAGE_BONUS_v { get { return Val("BONEBREAKER_DAMAGE_BONUS", BONEBREAKER_DAMAGE_BONUS, 0.08f); } }
        public static float COLOSSUS_WEIGHT_REDUCTION_v { get { return Val("COLOSSUS_WEIGHT_REDUCTION", COLOSSUS_WEIGHT_REDUCTION, 0.5f); } }
        public static float COLD_SNAP_1H_LIGHT_v { get { return Val("COLD_SNAP_1H_LIGHT", COLD_SNAP_1H_LIGHT, 0.1f); } }
        public static float COLD_SNAP_1H_HEAVY_v { get { return Val("COLD_SNAP_1H_HEAVY", COLD_SNAP_1H_HEAVY, 0.25f); } }
        public static float COLD_SNAP_2H_HEAVY_v { get { return Val("COLD_SNAP_2H_HEAVY", COLD_SNAP_2H_HEAVY, 0.5f); } }
        public static float COLD_SNAP_2H_LIGHT_v { get { return Val("COLD_SNAP_2H_LIGHT", COLD_SNAP_2H_LIGHT, 0.25f); } }
        public static float COLD_SNAP_RADIUS_v { get { return Val("COLD_SNAP_RADIUS", COLD_SNAP_RADIUS, 3f); } }
        public static float COLD_STEEL_SHATTER_BONUS_v { get { return Val("COLD_STEEL_SHATTER_BONUS", COLD_STEEL_SHATTER_BONUS, 1f); } }
        /// <summary>
        /// The field is a float, so this stack count goes through Scale and returns a float.
        /// Callers that compare it with whole stack counts receive whatever fraction the 4 to 6
        /// range or scaling yields.
        /// </summary>
        public static float COLD_STEEL_MAX_STACKS_v { get { return Val("COLD_STEEL_MAX_STACKS", COLD_STEEL_MAX_STACKS, 5f); } }
        public static float COLD_STEEL_STACK_TIMEOUT_v { get { return Val("COLD_STEEL_STACK_TIMEOUT", COLD_STEEL_STACK_TIMEOUT, 5f); } }
        public static float COLD_STEEL_FREEZE_DURATION_v { get { return Val("COLD_STEEL_FREEZE_DURATION", COLD_STEEL_FREEZE_DURATION, 3f); } }
        public static float COLD_STEEL_BOSS_FREEZE_DURATION_v { get { return Val("COLD_STEEL_BOSS_FREEZE_DURATION", COLD_STEEL_BOSS_FREEZE_DURATION, 1f); } }
        public static float COLD_STEEL_BOSS_FREEZE_COOLDOWN_v { get { return Val("COLD_STEEL_BOSS_FREEZE_COOLDOWN", COLD_STEEL_BOSS_FREEZE_COOLDOWN, 10f); } }
        public static float COLD_STEEL_SLOW_PER_STACK_v { get { return Val("COLD_STEEL_SLOW_PER_STACK", COLD_STEEL_SLOW_PER_STACK, 0.04f); } }
        public static float COLD_STEEL_SLOW_LINGER_v { get { return Val("COLD_STEEL_SLOW_LINGER", COLD_STEEL_SLOW_LINGER, 2.5f); } }
        public static float EARTHSHAKER_DAMAGE_BONUS_v { get { return Val("EARTHSHAKER_DAMAGE_BONUS", EARTHSHAKER_DAMAGE_BONUS, 0.15f); } }
        public static float EARTHSHAKER_ATTACK_SPEED_v { get { return Val("EARTHSHAKER_ATTACK_SPEED", EARTHSHAKER_ATTACK_SPEED, 1.1f); } }
        public static float EARTHSHAKER_DURATION_v { get { return Val("EARTHSHAKER_DURATION", EARTHSHAKER_DURATION, 5f); } }
        public static float CHOPPERS_TRAINING_DAMAGE_BONUS_v { get { return Val("CHOPPERS_TRAINING_DAMAGE_BONUS", CHOPPERS_TRAINING_DAMAGE_BONUS, 0.08f); } }
        /// <summary>
        /// Only the axe weight cut has a getter. The wood weight cut bound beside it is reached
        /// only by name through Float or RawFloat.
        /// </summary>
        public static float WOODSMANS_CARRY_WEIGHT_REDUCTION_v { get { return Val("WOODSMANS_CARRY_WEIGHT_REDUCTION", WOODSMANS_CARRY_WEIGHT_REDUCTION, 0.2f); } }
        public static float RENDING_RHYTHM_PER_STACK_v { get { return Val("RENDING_RHYTHM_PER_STACK", RENDING_RHYTHM_PER_STACK, 0.015f); } }
        /// <summary>
        /// Int getter through ScaleInt. The stored value can be 12 to 15, and 15 is both the
        /// default and the config ceiling.
        /// </summary>
        public static int RENDING_RHYTHM_MAX_STACKS_v { get { return Val("RENDING_RHYTHM_MAX_STACKS", RENDING_RHYTHM_MAX_STACKS, 15); } }
        public static float RENDING_RHYTHM_DURATION_v { get { return Val("RENDING_RHYTHM_DURATION", RENDING_RHYTHM_DURATION, 8f); } }
        public static float RENDING_RHYTHM_SPEED_PER_STACK_v { get { return Val("RENDING_RHYTHM_SPEED_PER_STACK", RENDING_RHYTHM_SPEED_PER_STACK, 0.015f); } }
        public static float HEMORRHAGE_PERCENT_v { get { return Val("HEMORRHAGE_PERCENT", HEMORRHAGE_PERCENT, 0.01f); } }
        public static float HEMORRHAGE_DURATION_v { get { return Val("HEMORRHAGE_DURATION", HEMORRHAGE_DURATION, 5f); } }
        /// <summary>
        /// The per-target stack ceiling, as an int through ScaleInt. The stacks added per hit come
        /// from the next getter.
        /// </summary>
        public static int HEMORRHAGE_MAX_STACKS_v { get { return Val("HEMORRHAGE_MAX_STACKS", HEMORRHAGE_MAX_STACKS, 15); } }
        public static int HEMORRHAGE_STACKS_PER_HEAVY_HIT_v { get { return Val("HEMORRHAGE_STACKS_PER_HEAVY_HIT", HEMORRHAGE_STACKS_PER_HEAVY_HIT, 3); } }
        public static float EXECUTE_DAMAGE_BONUS_v { get { return Val("EXECUTE_DAMAGE_BONUS", EXECUTE_DAMAGE_BONUS, 0.15f); } }
        public static float EXECUTE_LOW_HEALTH_BONUS_v { get { return Val("EXECUTE_LOW_HEALTH_BONUS", EXECUTE_LOW_HEALTH_BONUS, 0.1f); } }
        public static float EXECUTE_THRESHOLD_v { get { return Val("EXECUTE_THRESHOLD", EXECUTE_THRESHOLD, 0.4f); } }
        public static float REACH_ADVANTAGE_DAMAGE_BONUS_v { get { return Val("REACH_ADVANTAGE_DAMAGE_BONUS", REACH_ADVANTAGE_DAMAGE_BONUS, 0.08f); } }
        /// <summary>
        /// Resolves to the bool overload of Val: override first, then the entry, then true, with no
        /// scaling. Flag("BALANCED_GRIP_AUTO_EQUIP", true) reads the same entry by name.
        /// </summary>
        public static bool BALANCED_GRIP_AUTO_EQUIP_v { get { return Val("BALANCED_GRIP_AUTO_EQUIP", BALANCED_GRIP_AUTO_EQUIP, true); } }
        public static float SPEAR_RECALL_TIMEOUT_v { get { return Val("SPEAR_RECALL_TIMEOUT", SPEAR_RECALL_TIMEOUT, 6f); } }
        public static float SPEAR_STORM_PER_STACK_v { get { return Val("SPEAR_STORM_PER_STACK", SPEAR_STORM_PER_STACK, 0.03f); } }
        /// <summary>
        /// Int getter for the Spear Storm cap, range 4 to 6 in the config, passed through ScaleInt.
        /// </summary>
        public static int SPEAR_STORM_MAX_STACKS_v { get { return Val("SPEAR_STORM_MAX_STACKS", SPEAR_STORM_MAX_STACKS, 5); } }
        public static float SPEAR_STORM_DURATION_v { get { return Val("SPEAR_STORM_DURATION", SPEAR_STORM_DURATION, 5f); } }
        public static float STORMPOINT_LIGHTNING_PERCENT_v { get { return Val("STORMPOINT_LIGHTNING_PERCENT", STORMPOINT_LIGHTNING_PERCENT, 0.12f); } }
        public static float IMPALING_MOMENTUM_BONUS_v { get { return Val("IMPALING_MOMENTUM_BONUS", IMPALING_MOMENTUM_BONUS, 0.1f); } }
        public static float IMPALING_MOMENTUM_THROW_DISTANCE_v { get { return Val("IMPALING_MOMENTUM_THROW_DISTANCE", IMPALING_MOMENTUM_THROW_DISTANCE, 15f); } }
        /// <summary>
        /// A plain multiplier of 3 that still goes through Scale, like every float getter. Whether
        /// ClassStarManager changes it for this key is decided there, not here.
        /// </summary>
        public static float ELECTRIFIED_DISCHARGE_MULTIPLIER_v { get { return Val("ELECTRIFIED_DISCHARGE_MULTIPLIER", ELECTRIFIED_DISCHARGE_MULTIPLIER, 3f); } }
        /// <summary>
        /// An int stack count that still goes through ScaleInt, like every int getter. The handling
        /// of this key is left to ClassStarManager.
        /// </summary>
        public static int ELECTRIFIED_STACKS_TO_DISCHARGE_v { get { return Val("ELECTRIFIED_STACKS_TO_DISCHARGE", ELECTRIFIED_STACKS_TO_DISCHARGE, 15); } }
        public static float SPEAR_MASTERY_VELOCITY_v { get { return Val("SPEAR_MASTERY_VELOCITY", SPEAR_MASTERY_VELOCITY, 1.15f); } }
        public static float BLADE_TRAINING_DAMAGE_BONUS_v { get { return Val("BLADE_TRAINING_DAMAGE_BONUS", BLADE_TRAINING_DAMAGE_BONUS, 0.07f); } }
        public static float DUELIST_STAMINA_REDUCTION_v { get { return Val("DUELIST_STAMINA_REDUCTION", DUELIST_STAMINA_REDUCTION, 0.1f); } }
        public static float RIPOSTE_1H_DAMAGE_v { get { return Val("RIPOSTE_1H_DAMAGE", RIPOSTE_1H_DAMAGE, 0.3f); } }
        public static float RIPOSTE_2H_DAMAGE_v { get { return Val("RIPOSTE_2H_DAMAGE", RIPOSTE_2H_DAMAGE, 0.5f); } }
        public static float RIPOSTE_2H_STAGGER_v { get { return Val("RIPOSTE_2H_STAGGER", RIPOSTE_2H_STAGGER, 0.25f); } }
        public static float RIPOSTE_DURATION_v { get { return Val("RIPOSTE_DURATION", RIPOSTE_DURATION, 2f); } }
        public static float SEARING_EDGE_FIRE_PERCENT_v { get { return Val("SEARING_EDGE_FIRE_PERCENT", SEARING_EDGE_FIRE_PERCENT, 0.12f); } }
        public static float DANCING_STEEL_ATTACK_SPEED_v { get { return Val("DANCING_STEEL_ATTACK_SPEED", DANCING_STEEL_ATTACK_SPEED, 1.15f); } }
        public static float DANCING_STEEL_PARRY_DAMAGE_v { get { return Val("DANCING_STEEL_PARRY_DAMAGE", DANCING_STEEL_PARRY_DAMAGE, 0.1f); } }
        public static float DANCING_STEEL_PARRY_DURATION_v { get { return Val("DANCING_STEEL_PARRY_DURATION", DANCING_STEEL_PARRY_DURATION, 5f); } }
        public static float FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS_v { get { return Val("FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS", FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS, 0.07f); } }
        public static float BLOOD_FEAST_FOOD_HEALTH_BONUS_v { get { return Val("BLOOD_FEAST_FOOD_HEALTH_BONUS", BLOOD_FEAST_FOOD_HEALTH_BONUS, 0.15f); } }
        public static float BLOOD_FEAST_REGEN_BONUS_v { get { return Val("BLOOD_FEAST_REGEN_BONUS", BLOOD_FEAST_REGEN_BONUS, 0.15f); } }
        public static float BLOOD_PACT_BONUS_v { get { return Val("BLOOD_PACT_BONUS", BLOOD_PACT_BONUS, 0.2f); } }
        public static float BLOOD_PACT_DURATION_v { get { return Val("BLOOD_PACT_DURATION", BLOOD_PACT_DURATION, 8f); } }
        /// <summary>
        /// A cost multiplier: 0.9 turns a 10 eitr cost into 9 when multiplied. The config allows up
        /// to 1.08, which would make the cost higher than without the perk.
        /// </summary>
        public static float DARK_EFFICIENCY_EITR_MULT_v { get { return Val("DARK_EFFICIENCY_EITR_MULT", DARK_EFFICIENCY_EITR_MULT, 0.9f); } }
        /// <summary>
        /// Int getter for the Bloodwell charge count, config range 3 to 5, through ScaleInt.
        /// </summary>
        public static int BLOODWELL_THRESHOLD_v { get { return Val("BLOODWELL_THRESHOLD", BLOODWELL_THRESHOLD, 4); } }
        public static float HIGH_SACRIFICE_PERCENT_THRESHOLD_v { get { return Val("HIGH_SACRIFICE_PERCENT_THRESHOLD", HIGH_SACRIFICE_PERCENT_THRESHOLD, 0.15f); } }
        public static float SANGUINE_RECLAMATION_LIFESTEAL_PERCENT_v { get { return Val("SANGUINE_RECLAMATION_LIFESTEAL_PERCENT", SANGUINE_RECLAMATION_LIFESTEAL_PERCENT, 0.05f); } }
        public static float SANGUINE_RECLAMATION_DURATION_v { get { return Val("SANGUINE_RECLAMATION_DURATION", SANGUINE_RECLAMATION_DURATION, 20f); } }
        public static float SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC_v { get { return Val("SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC", SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC, 5f); } }
        public static float EITR_WEAVE_DAMAGE_BONUS_v { get { return Val("EITR_WEAVE_DAMAGE_BONUS", EITR_WEAVE_DAMAGE_BONUS, 0.07f); } }
        public static float ARCANE_NOURISHMENT_FOOD_EITR_BONUS_v { get { return Val("ARCANE_NOURISHMENT_FOOD_EITR_BONUS", ARCANE_NOURISHMENT_FOOD_EITR_BONUS, 0.15f); } }
        public static float ARCANE_SURGE_DURATION_v { get { return Val("ARCANE_SURGE_DURATION", ARCANE_SURGE_DURATION, 6f); } }
        public static float ARCANE_SURGE_REGEN_BONUS_v { get { return Val("ARCANE_SURGE_REGEN_BONUS", ARCANE_SURGE_REGEN_BONUS, 0.25f); } }
        public static float ARCANE_EFFICIENCY_EITR_MULT_v { get { return Val("ARCANE_EFFICIENCY_EITR_MULT", ARCANE_EFFICIENCY_EITR_MULT, 0.9f); } }
        public static float ARCHMAGE_AURA_DURATION_v { get { return Val("ARCHMAGE_AURA_DURATION", ARCHMAGE_AURA_DURATION, 20f); } }
        /// <summary>
        /// Damage totals, not fractions. These four getters return the fire, frost, lightning and
        /// poison thresholds separately.
        /// </summary>
        public static float ARCHMAGE_THRESHOLD_v { get { return Val("ARCHMAGE_THRESHOLD", ARCHMAGE_THRESHOLD, 500f); } }
        public static float ARCHMAGE_THRESHOLD_FROST_v { get { return Val("ARCHMAGE_THRESHOLD_FROST", ARCHMAGE_THRESHOLD_FROST, 100f); } }
        public static float ARCHMAGE_THRESHOLD_LIGHTNING_v { get { return Val("ARCHMAGE_THRESHOLD_LIGHTNING", ARCHMAGE_THRESHOLD_LIGHTNING, 200f); } }
        public static float ARCHMAGE_THRESHOLD_POISON_v { get { return Val("ARCHMAGE_THRESHOLD_POISON", ARCHMAGE_THRESHOLD_POISON, 100f); } }
        public static float FROST_ARMOR_BONUS_v { get { return Val("FROST_ARMOR_BONUS", FROST_ARMOR_BONUS, 0.25f); } }
        public static float IMMOLATION_AURA_DAMAGE_v { get { return Val("IMMOLATION_AURA_DAMAGE", IMMOLATION_AURA_DAMAGE, 15f); } }
        public static float IMMOLATION_AURA_RADIUS_v { get { return Val("IMMOLATION_AURA_RADIUS", IMMOLATION_AURA_RADIUS, 5f); } }
        public static float STORMSTRIDE_JUMP_BONUS_v { get { return Val("STORMSTRIDE_JUMP_BONUS", STORMSTRIDE_JUMP_BONUS, 0.2f); } }
        public static float STORMSTRIDE_SPEED_BONUS_v { get { return Val("STORMSTRIDE_SPEED_BONUS", STORMSTRIDE_SPEED_BONUS, 0.2f); } }
        public static float VERDANT_AURA_HEAL_PER_SEC_v { get { return Val("VERDANT_AURA_HEAL_PER_SEC", VERDANT_AURA_HEAL_PER_SEC, 5f); } }
        public static float VERDANT_AURA_RADIUS_v { get { return Val("VERDANT_AURA_RADIUS", VERDANT_AURA_RADIUS, 8f); } }
        public static float QUICK_CRANK_DURATION_v { get { return Val("QUICK_CRANK_DURATION", QUICK_CRANK_DURATION, 10f); } }
        /// <summary>
        /// A float stack count, read through Scale like the Cold Steel stack count above.
        /// </summary>
        public static float SHOCKED_MAX_STACKS_v { get { return Val("SHOCKED_MAX_STACKS", SHOCKED_MAX_STACKS, 3f); } }
        public static float SHOCKED_DURATION_v { get { return Val("SHOCKED_DURATION", SHOCKED_DURATION, 5f); } }

        /// <summary>
        /// Must run before the lookups see config values. It assigns every field, offers each entry
        /// to ConfigSync and fills ByName. Each setting goes through Bind, then AddConfigEntry when
        /// sync is non-null, then its ByName entry. The ByName step runs even if the sync attempt
        /// throws, because that exception is swallowed. Passing a null sync binds and registers
        /// everything locally with no server sync.
        /// </summary>
        internal static void Initialize(ConfigFile cfg, ConfigSync sync)
        {
            // One try block surrounds all the binds. If any Bind throws, the later fields stay
            // null and are absent from ByName, so their _v getters return literal defaults and
            // name lookups return caller fallbacks. Entries bound before the throw keep working.
            try
            {
            // The key text, such as "L10 Practiced Aim Damage Bonus", is what appears in the
            // config file; code refers to the setting by its upper-case name. The
            // AcceptableValueRange spans 20% either side of the 0.07 default (0.056 to 0.084), and
            // BepInEx clamps values outside it to the nearer bound.
            PRACTICED_AIM_DAMAGE_BONUS = cfg.Bind("01 - Archer", "L10 Practiced Aim Damage Bonus", 0.07f, new ConfigDescription("bow and crossbow damage bonus at level 10. 0.07 = +7%.", new AcceptableValueRange<float>(0.056f, 0.084f)));
            // AddConfigEntry is wrapped so that a ServerSync error for one entry does not stop
            // later entries from binding. The statement after the catch records the entry in
            // ByName regardless. Each following line repeats this shape: the previous entry's sync
            // and registration, then the next Bind.
            if (sync != null) try { sync.AddConfigEntry(PRACTICED_AIM_DAMAGE_BONUS); } catch (Exception) { }ByName["PRACTICED_AIM_DAMAGE_BONUS"] = (ConfigEntryBase)PRACTICED_AIM_DAMAGE_BONUS;MAGIC_SHOT_REFUND_CHANCE = cfg.Bind("01 - Archer", "L20 Magic Shot Refund Chance", 0.15f, new ConfigDescription("chance an arrow or bolt is not consumed, at star rank 1. 0.15 = 15%; stars raise it to 25% / 35%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            // Combat Rhythm Duration: 6 s with a range of 4.8 to 7.2. The Quick Crank entry bound
            // next lives in the same Archer section even though its field is declared last.
            if (sync != null) try { sync.AddConfigEntry(MAGIC_SHOT_REFUND_CHANCE); } catch (Exception) { }ByName["MAGIC_SHOT_REFUND_CHANCE"] = (ConfigEntryBase)MAGIC_SHOT_REFUND_CHANCE;COMBAT_RHYTHM_DURATION = cfg.Bind("01 - Archer", "L30 Combat Rhythm Duration", 6f, new ConfigDescription("how long Arrow Slinger lasts, in seconds. Quick Crank has its own duration setting.", new AcceptableValueRange<float>(4.8f, 7.2f)));
            if (sync != null) try { sync.AddConfigEntry(COMBAT_RHYTHM_DURATION); } catch (Exception) { }ByName["COMBAT_RHYTHM_DURATION"] = (ConfigEntryBase)COMBAT_RHYTHM_DURATION;QUICK_CRANK_DURATION = cfg.Bind("01 - Archer", "L30 Quick Crank Duration", 10f, new ConfigDescription("how long Quick Crank lasts, in seconds (Arrow Slinger uses Combat Rhythm Duration).", new AcceptableValueRange<float>(8f, 12f)));
            // Storm Fletching's 0.12 has a range of 0.096 to 0.144, the same 20% band that most
            // fractional bonuses here use.
            if (sync != null) try { sync.AddConfigEntry(QUICK_CRANK_DURATION); } catch (Exception) { }ByName["QUICK_CRANK_DURATION"] = (ConfigEntryBase)QUICK_CRANK_DURATION;STORM_FLETCHING_LIGHTNING_PERCENT = cfg.Bind("01 - Archer", "L40 Storm Fletching Lightning Percent", 0.12f, new ConfigDescription("lightning damage added as a fraction of the hit. 0.12 = 12%.", new AcceptableValueRange<float>(0.096f, 0.144f)));
            if (sync != null) try { sync.AddConfigEntry(STORM_FLETCHING_LIGHTNING_PERCENT); } catch (Exception) { }ByName["STORM_FLETCHING_LIGHTNING_PERCENT"] = (ConfigEntryBase)STORM_FLETCHING_LIGHTNING_PERCENT;DEADEYE_DAMAGE_BONUS = cfg.Bind("01 - Archer", "L50 Deadeye Damage Bonus", 0.15f, new ConfigDescription("damage bonus on all bow hits. The range bonus is separate. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            // Both Deadeye range values use the 20% band: 25 m gives 20 to 30 m, and 0.1 gives
            // 0.08 to 0.12.
            if (sync != null) try { sync.AddConfigEntry(DEADEYE_DAMAGE_BONUS); } catch (Exception) { }ByName["DEADEYE_DAMAGE_BONUS"] = (ConfigEntryBase)DEADEYE_DAMAGE_BONUS;DEADEYE_RANGE_THRESHOLD = cfg.Bind("01 - Archer", "L50 Deadeye Range Threshold", 25f, new ConfigDescription("distance in metres beyond which the bonus applies.", new AcceptableValueRange<float>(20f, 30f)));
            if (sync != null) try { sync.AddConfigEntry(DEADEYE_RANGE_THRESHOLD); } catch (Exception) { }ByName["DEADEYE_RANGE_THRESHOLD"] = (ConfigEntryBase)DEADEYE_RANGE_THRESHOLD;DEADEYE_RANGE_BONUS = cfg.Bind("01 - Archer", "L50 Deadeye Range Bonus", 0.1f, new ConfigDescription("extra damage on hits past the range threshold. 0.1 = +10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // This key has no level prefix, so the config file shows it as "Combat Rhythm
            // Reduction" among the Archer settings. The Assassin section starts with the next
            // Bind.
            if (sync != null) try { sync.AddConfigEntry(DEADEYE_RANGE_BONUS); } catch (Exception) { }ByName["DEADEYE_RANGE_BONUS"] = (ConfigEntryBase)DEADEYE_RANGE_BONUS;COMBAT_RHYTHM_REDUCTION = cfg.Bind("01 - Archer", "Combat Rhythm Reduction", 0.25f, new ConfigDescription("draw and reload time reduction. 0.25 = 25% faster.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(COMBAT_RHYTHM_REDUCTION); } catch (Exception) { }ByName["COMBAT_RHYTHM_REDUCTION"] = (ConfigEntryBase)COMBAT_RHYTHM_REDUCTION;CUTTHROAT_DAMAGE_BONUS = cfg.Bind("02 - Assassin", "L10 Cutthroat Damage Bonus", 0.07f, new ConfigDescription("knife damage bonus at level 10. 0.07 = +7%.", new AcceptableValueRange<float>(0.056f, 0.084f)));
            // The crouch-speed baseline lives in the Assassin section with range 1.6 to 2.4. The
            // Silent Hands multiplier bound next is limited to 1.24 to 1.36, which is 20% either
            // side of its 0.3 bonus part.
            if (sync != null) try { sync.AddConfigEntry(CUTTHROAT_DAMAGE_BONUS); } catch (Exception) { }ByName["CUTTHROAT_DAMAGE_BONUS"] = (ConfigEntryBase)CUTTHROAT_DAMAGE_BONUS;VANILLA_BASE_CROUCH_SPEED = cfg.Bind("02 - Assassin", "L20 Vanilla Base Crouch Speed", 2f, new ConfigDescription("Baseline vanilla crouch speed that Silent Hands multiplies. Change only if another mod alters crouch speed.", new AcceptableValueRange<float>(1.6f, 2.4f)));
            if (sync != null) try { sync.AddConfigEntry(VANILLA_BASE_CROUCH_SPEED); } catch (Exception) { }ByName["VANILLA_BASE_CROUCH_SPEED"] = (ConfigEntryBase)VANILLA_BASE_CROUCH_SPEED;SILENT_HANDS_CROUCH_SPEED_MULT = cfg.Bind("02 - Assassin", "L20 Silent Hands Crouch Speed Mult", 1.3f, new ConfigDescription("crouch speed multiplier. 1.3 = 30% faster than vanilla crouch.", new AcceptableValueRange<float>(1.24f, 1.36f)));
            if (sync != null) try { sync.AddConfigEntry(SILENT_HANDS_CROUCH_SPEED_MULT); } catch (Exception) { }ByName["SILENT_HANDS_CROUCH_SPEED_MULT"] = (ConfigEntryBase)SILENT_HANDS_CROUCH_SPEED_MULT;SILENT_HANDS_STAMINA_REDUCTION = cfg.Bind("02 - Assassin", "L20 Silent Hands Stamina Reduction", 0.15f, new ConfigDescription("crouch and knife attack stamina cost reduction. 0.15 = 15% less.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            // Assassination speed is a multiplier of 1.2 whose range of 1.16 to 1.24 bounds the
            // 0.2 part by 20%. The damage bonus and duration that follow use the plain 20% band
            // (0.4 to 0.6, and 4 to 6 s).
            if (sync != null) try { sync.AddConfigEntry(SILENT_HANDS_STAMINA_REDUCTION); } catch (Exception) { }ByName["SILENT_HANDS_STAMINA_REDUCTION"] = (ConfigEntryBase)SILENT_HANDS_STAMINA_REDUCTION;ASSASSINATION_SPEED_BONUS = cfg.Bind("02 - Assassin", "L30 Assassination Speed Bonus", 1.2f, new ConfigDescription("attack speed multiplier after a stealth kill. 1.2 = +20%.", new AcceptableValueRange<float>(1.16f, 1.24f)));
            if (sync != null) try { sync.AddConfigEntry(ASSASSINATION_SPEED_BONUS); } catch (Exception) { }ByName["ASSASSINATION_SPEED_BONUS"] = (ConfigEntryBase)ASSASSINATION_SPEED_BONUS;ASSASSINATION_DAMAGE_BONUS = cfg.Bind("02 - Assassin", "L30 Assassination Damage Bonus", 0.5f, new ConfigDescription("bonus damage against unaware targets. 0.5 = +50%.", new AcceptableValueRange<float>(0.4f, 0.6f)));
            if (sync != null) try { sync.AddConfigEntry(ASSASSINATION_DAMAGE_BONUS); } catch (Exception) { }ByName["ASSASSINATION_DAMAGE_BONUS"] = (ConfigEntryBase)ASSASSINATION_DAMAGE_BONUS;ASSASSINATION_SPEED_DURATION = cfg.Bind("02 - Assassin", "L30 Assassination Speed Duration", 5f, new ConfigDescription("seconds the speed bonus lasts.", new AcceptableValueRange<float>(4f, 6f)));
            // MAX_POISON_STACKS is bound as int with range 2 to 4, using
            // AcceptableValueRange<int>. It is read through the int paths, and RawFloat on this
            // name returns its fallback.
            if (sync != null) try { sync.AddConfigEntry(ASSASSINATION_SPEED_DURATION); } catch (Exception) { }ByName["ASSASSINATION_SPEED_DURATION"] = (ConfigEntryBase)ASSASSINATION_SPEED_DURATION;MAX_POISON_STACKS = cfg.Bind("02 - Assassin", "L40 Max Poison Stacks", 3, new ConfigDescription("How many poison stacks a hit can apply. Vanilla applies 1; this is the cap, not the speed.", new AcceptableValueRange<int>(2, 4)));
            if (sync != null) try { sync.AddConfigEntry(MAX_POISON_STACKS); } catch (Exception) { }ByName["MAX_POISON_STACKS"] = (ConfigEntryBase)MAX_POISON_STACKS;TWIST_KNIFE_DAMAGE_BONUS = cfg.Bind("02 - Assassin", "L50 Twist Knife Damage Bonus", 0.15f, new ConfigDescription("bonus damage against poisoned targets. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(TWIST_KNIFE_DAMAGE_BONUS); } catch (Exception) { }ByName["TWIST_KNIFE_DAMAGE_BONUS"] = (ConfigEntryBase)TWIST_KNIFE_DAMAGE_BONUS;TWIST_KNIFE_DAMAGE_REDUCTION = cfg.Bind("02 - Assassin", "L50 Twist Knife Damage Reduction", 0.1f, new ConfigDescription("incoming damage reduction while active. 0.1 = 10% less.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // The Brawler section begins with Bare Knuckle's 0.08, range 0.064 to 0.096.
            if (sync != null) try { sync.AddConfigEntry(TWIST_KNIFE_DAMAGE_REDUCTION); } catch (Exception) { }ByName["TWIST_KNIFE_DAMAGE_REDUCTION"] = (ConfigEntryBase)TWIST_KNIFE_DAMAGE_REDUCTION;BARE_KNUCKLE_DAMAGE_BONUS = cfg.Bind("03 - Brawler", "L10 Bare Knuckle Damage Bonus", 0.08f, new ConfigDescription("unarmed damage bonus at level 10. 0.08 = +8%.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            if (sync != null) try { sync.AddConfigEntry(BARE_KNUCKLE_DAMAGE_BONUS); } catch (Exception) { }ByName["BARE_KNUCKLE_DAMAGE_BONUS"] = (ConfigEntryBase)BARE_KNUCKLE_DAMAGE_BONUS;LIGHT_ON_FEET_STAMINA_REDUCTION = cfg.Bind("03 - Brawler", "L20 Light ON Feet Stamina Reduction", 0.1f, new ConfigDescription("unarmed stamina cost reduction. 0.1 = 10% less.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // The combo damage bonus is 0.5 with range 0.4 to 0.6. The reset window (4 s, range
            // 3.2 to 4.8) and the stamina restore (0.05 of maximum, range 0.04 to 0.06) are
            // separate entries.
            if (sync != null) try { sync.AddConfigEntry(LIGHT_ON_FEET_STAMINA_REDUCTION); } catch (Exception) { }ByName["LIGHT_ON_FEET_STAMINA_REDUCTION"] = (ConfigEntryBase)LIGHT_ON_FEET_STAMINA_REDUCTION;ONE_TWO_COMBO_DAMAGE_BONUS = cfg.Bind("03 - Brawler", "L30 One Two Combo Damage Bonus", 0.5f, new ConfigDescription("bonus damage on every third unarmed hit. 0.5 = +50%.", new AcceptableValueRange<float>(0.4f, 0.6f)));
            if (sync != null) try { sync.AddConfigEntry(ONE_TWO_COMBO_DAMAGE_BONUS); } catch (Exception) { }ByName["ONE_TWO_COMBO_DAMAGE_BONUS"] = (ConfigEntryBase)ONE_TWO_COMBO_DAMAGE_BONUS;ONE_TWO_COMBO_RESET_WINDOW = cfg.Bind("03 - Brawler", "L30 One Two Combo Reset Window", 4f, new ConfigDescription("seconds without an unarmed hit before the combo resets.", new AcceptableValueRange<float>(3.2f, 4.8f)));
            if (sync != null) try { sync.AddConfigEntry(ONE_TWO_COMBO_RESET_WINDOW); } catch (Exception) { }ByName["ONE_TWO_COMBO_RESET_WINDOW"] = (ConfigEntryBase)ONE_TWO_COMBO_RESET_WINDOW;ONE_TWO_COMBO_STAMINA_RESTORE = cfg.Bind("03 - Brawler", "L30 One Two Combo Stamina Restore", 0.05f, new ConfigDescription("stamina restored as a fraction of maximum. 0.05 = 5%.", new AcceptableValueRange<float>(0.04f, 0.06f)));
            if (sync != null) try { sync.AddConfigEntry(ONE_TWO_COMBO_STAMINA_RESTORE); } catch (Exception) { }ByName["ONE_TWO_COMBO_STAMINA_RESTORE"] = (ConfigEntryBase)ONE_TWO_COMBO_STAMINA_RESTORE;IRON_FIST_SPIRIT_PERCENT = cfg.Bind("03 - Brawler", "L40 Iron Fist Spirit Percent", 0.1f, new ConfigDescription("spirit damage added as a fraction of physical damage. 0.1 = 10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // Rage's attack speed of 1.2 is bounded like the other speed multipliers, at 1.16 to
            // 1.24. Its cooldown (20 s), duration (10 s) and damage bonus (0.1) use the 20% band.
            if (sync != null) try { sync.AddConfigEntry(IRON_FIST_SPIRIT_PERCENT); } catch (Exception) { }ByName["IRON_FIST_SPIRIT_PERCENT"] = (ConfigEntryBase)IRON_FIST_SPIRIT_PERCENT;RAGE_ATTACK_SPEED = cfg.Bind("03 - Brawler", "L50 Rage Attack Speed", 1.2f, new ConfigDescription("attack speed multiplier. 1.2 = +20%.", new AcceptableValueRange<float>(1.16f, 1.24f)));
            if (sync != null) try { sync.AddConfigEntry(RAGE_ATTACK_SPEED); } catch (Exception) { }ByName["RAGE_ATTACK_SPEED"] = (ConfigEntryBase)RAGE_ATTACK_SPEED;RAGE_COOLDOWN = cfg.Bind("03 - Brawler", "L50 Rage Cooldown", 20f, new ConfigDescription("cooldown in seconds after it ends.", new AcceptableValueRange<float>(16f, 24f)));
            if (sync != null) try { sync.AddConfigEntry(RAGE_COOLDOWN); } catch (Exception) { }ByName["RAGE_COOLDOWN"] = (ConfigEntryBase)RAGE_COOLDOWN;RAGE_DURATION = cfg.Bind("03 - Brawler", "L50 Rage Duration", 10f, new ConfigDescription("duration in seconds.", new AcceptableValueRange<float>(8f, 12f)));
            if (sync != null) try { sync.AddConfigEntry(RAGE_DURATION); } catch (Exception) { }ByName["RAGE_DURATION"] = (ConfigEntryBase)RAGE_DURATION;RAGE_DAMAGE_BONUS = cfg.Bind("03 - Brawler", "L50 Rage Damage Bonus", 0.1f, new ConfigDescription("unarmed damage bonus. 0.1 = +10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // The Bulwark section starts here. The two Shield Wall values share 0.08 but are
            // separate keys and can be set apart.
            if (sync != null) try { sync.AddConfigEntry(RAGE_DAMAGE_BONUS); } catch (Exception) { }ByName["RAGE_DAMAGE_BONUS"] = (ConfigEntryBase)RAGE_DAMAGE_BONUS;SHIELD_WALL_BLOCK_POWER = cfg.Bind("04 - Bulwark", "L10 Shield Wall Block Power", 0.08f, new ConfigDescription("block power bonus. 0.08 = +8%.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            if (sync != null) try { sync.AddConfigEntry(SHIELD_WALL_BLOCK_POWER); } catch (Exception) { }ByName["SHIELD_WALL_BLOCK_POWER"] = (ConfigEntryBase)SHIELD_WALL_BLOCK_POWER;SHIELD_WALL_STAMINA_REDUCTION = cfg.Bind("04 - Bulwark", "L10 Shield Wall Stamina Reduction", 0.08f, new ConfigDescription("block stamina cost reduction. 0.08 = 8% less.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            if (sync != null) try { sync.AddConfigEntry(SHIELD_WALL_STAMINA_REDUCTION); } catch (Exception) { }ByName["SHIELD_WALL_STAMINA_REDUCTION"] = (ConfigEntryBase)SHIELD_WALL_STAMINA_REDUCTION;PERFECT_GUARD_STAGGER_BONUS = cfg.Bind("04 - Bulwark", "L30 Perfect Guard Stagger Bonus", 0.2f, new ConfigDescription("extra stagger on the empowered hit. 0.2 = +20%.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            if (sync != null) try { sync.AddConfigEntry(PERFECT_GUARD_STAGGER_BONUS); } catch (Exception) { }ByName["PERFECT_GUARD_STAGGER_BONUS"] = (ConfigEntryBase)PERFECT_GUARD_STAGGER_BONUS;PERFECT_GUARD_EMPOWER_WINDOW = cfg.Bind("04 - Bulwark", "L30 Perfect Guard Empower Window", 4f, new ConfigDescription("seconds the empowered attack window stays open.", new AcceptableValueRange<float>(3.2f, 4.8f)));
            // The Perfect Guard stamina restore is an amount, 8 with range 6.4 to 9.6, not a
            // fraction like the stagger bonus before it.
            if (sync != null) try { sync.AddConfigEntry(PERFECT_GUARD_EMPOWER_WINDOW); } catch (Exception) { }ByName["PERFECT_GUARD_EMPOWER_WINDOW"] = (ConfigEntryBase)PERFECT_GUARD_EMPOWER_WINDOW;PERFECT_GUARD_STAMINA_RESTORE = cfg.Bind("04 - Bulwark", "L30 Perfect Guard Stamina Restore", 8f, new ConfigDescription("stamina refunded on a timed block.", new AcceptableValueRange<float>(6.4f, 9.6f)));
            if (sync != null) try { sync.AddConfigEntry(PERFECT_GUARD_STAMINA_RESTORE); } catch (Exception) { }ByName["PERFECT_GUARD_STAMINA_RESTORE"] = (ConfigEntryBase)PERFECT_GUARD_STAMINA_RESTORE;THORNS_PIERCE_PERCENT = cfg.Bind("04 - Bulwark", "L40 Thorns Pierce Percent", 0.2f, new ConfigDescription("pierce damage returned as a fraction of blocked damage. 0.2 = 20%.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            // The Reverb threshold and shockwave damage both default to 200 with range 160 to 240.
            // The cooldown and range that follow are 10 s and 10 m, each with range 8 to 12.
            if (sync != null) try { sync.AddConfigEntry(THORNS_PIERCE_PERCENT); } catch (Exception) { }ByName["THORNS_PIERCE_PERCENT"] = (ConfigEntryBase)THORNS_PIERCE_PERCENT;REVERB_DAMAGE_THRESHOLD = cfg.Bind("04 - Bulwark", "L50 Reverb Damage Threshold", 200f, new ConfigDescription("blocked damage required to charge the shockwave.", new AcceptableValueRange<float>(160f, 240f)));
            if (sync != null) try { sync.AddConfigEntry(REVERB_DAMAGE_THRESHOLD); } catch (Exception) { }ByName["REVERB_DAMAGE_THRESHOLD"] = (ConfigEntryBase)REVERB_DAMAGE_THRESHOLD;REVERB_SHOCKWAVE_DAMAGE = cfg.Bind("04 - Bulwark", "L50 Reverb Shockwave Damage", 200f, new ConfigDescription("blunt damage dealt by the shockwave.", new AcceptableValueRange<float>(160f, 240f)));
            if (sync != null) try { sync.AddConfigEntry(REVERB_SHOCKWAVE_DAMAGE); } catch (Exception) { }ByName["REVERB_SHOCKWAVE_DAMAGE"] = (ConfigEntryBase)REVERB_SHOCKWAVE_DAMAGE;REVERB_COOLDOWN = cfg.Bind("04 - Bulwark", "L50 Reverb Cooldown", 10f, new ConfigDescription("cooldown in seconds.", new AcceptableValueRange<float>(8f, 12f)));
            if (sync != null) try { sync.AddConfigEntry(REVERB_COOLDOWN); } catch (Exception) { }ByName["REVERB_COOLDOWN"] = (ConfigEntryBase)REVERB_COOLDOWN;REVERB_RANGE = cfg.Bind("04 - Bulwark", "L50 Reverb Range", 10f, new ConfigDescription("how far the shockwave reaches in front of the shield, in metres.", new AcceptableValueRange<float>(8f, 12f)));
            // The Reverb arc is in degrees (36 to 54). The stagger multiplier of 2.5 bound next is
            // limited to 2.2 to 2.8, which is 20% of its 1.5 part above 1.
            if (sync != null) try { sync.AddConfigEntry(REVERB_RANGE); } catch (Exception) { }ByName["REVERB_RANGE"] = (ConfigEntryBase)REVERB_RANGE;REVERB_ARC = cfg.Bind("04 - Bulwark", "L50 Reverb Arc", 45f, new ConfigDescription("width of the shockwave's cone in degrees, centred on where the player faces.", new AcceptableValueRange<float>(36f, 54f)));
            if (sync != null) try { sync.AddConfigEntry(REVERB_ARC); } catch (Exception) { }ByName["REVERB_ARC"] = (ConfigEntryBase)REVERB_ARC;REVERB_STAGGER_MULTIPLIER = cfg.Bind("04 - Bulwark", "L50 Reverb Stagger Multiplier", 2.5f, new ConfigDescription("stagger multiplier applied by the shockwave.", new AcceptableValueRange<float>(2.2f, 2.8f)));
            // The Crusher section starts with Bonebreaker's 0.08. Colossus follows with a 0.5
            // weight cut, range 0.4 to 0.6.
            if (sync != null) try { sync.AddConfigEntry(REVERB_STAGGER_MULTIPLIER); } catch (Exception) { }ByName["REVERB_STAGGER_MULTIPLIER"] = (ConfigEntryBase)REVERB_STAGGER_MULTIPLIER;BONEBREAKER_DAMAGE_BONUS = cfg.Bind("05 - Crusher", "L10 Bonebreaker Damage Bonus", 0.08f, new ConfigDescription("blunt damage bonus at level 10. 0.08 = +8%.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            if (sync != null) try { sync.AddConfigEntry(BONEBREAKER_DAMAGE_BONUS); } catch (Exception) { }ByName["BONEBREAKER_DAMAGE_BONUS"] = (ConfigEntryBase)BONEBREAKER_DAMAGE_BONUS;COLOSSUS_WEIGHT_REDUCTION = cfg.Bind("05 - Crusher", "L20 Colossus Weight Reduction", 0.5f, new ConfigDescription("how much lighter blunt weapons are for a level-20 Crusher. 0.5 = 50% less weight.", new AcceptableValueRange<float>(0.4f, 0.6f)));
            // The four Cold Snap shares and the radius are separate keys. The 3 m radius has range
            // 2.4 to 3.6.
            if (sync != null) try { sync.AddConfigEntry(COLOSSUS_WEIGHT_REDUCTION); } catch (Exception) { }ByName["COLOSSUS_WEIGHT_REDUCTION"] = (ConfigEntryBase)COLOSSUS_WEIGHT_REDUCTION;COLD_SNAP_1H_LIGHT = cfg.Bind("05 - Crusher", "L30 Cold Snap 1H Light", 0.1f, new ConfigDescription("splash as a share of the hit for one-handed light attacks. 0.10 = 10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_SNAP_1H_LIGHT); } catch (Exception) { }ByName["COLD_SNAP_1H_LIGHT"] = (ConfigEntryBase)COLD_SNAP_1H_LIGHT;COLD_SNAP_1H_HEAVY = cfg.Bind("05 - Crusher", "L30 Cold Snap 1H Heavy", 0.25f, new ConfigDescription("splash for one-handed heavy attacks. 0.25 = 25%.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_SNAP_1H_HEAVY); } catch (Exception) { }ByName["COLD_SNAP_1H_HEAVY"] = (ConfigEntryBase)COLD_SNAP_1H_HEAVY;COLD_SNAP_2H_HEAVY = cfg.Bind("05 - Crusher", "L30 Cold Snap 2H Heavy", 0.5f, new ConfigDescription("splash for two-handed heavy attacks. 0.50 = 50%.", new AcceptableValueRange<float>(0.4f, 0.6f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_SNAP_2H_HEAVY); } catch (Exception) { }ByName["COLD_SNAP_2H_HEAVY"] = (ConfigEntryBase)COLD_SNAP_2H_HEAVY;COLD_SNAP_2H_LIGHT = cfg.Bind("05 - Crusher", "L30 Cold Snap 2H Light", 0.25f, new ConfigDescription("splash for two-handed light attacks. 0.25 = 25%.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_SNAP_2H_LIGHT); } catch (Exception) { }ByName["COLD_SNAP_2H_LIGHT"] = (ConfigEntryBase)COLD_SNAP_2H_LIGHT;COLD_SNAP_RADIUS = cfg.Bind("05 - Crusher", "L30 Cold Snap Radius", 3f, new ConfigDescription("splash radius in metres.", new AcceptableValueRange<float>(2.4f, 3.6f)));
            // The shatter bonus is stored as its rank-1 value, 1 with range 0.8 to 1.2. The stack
            // count bound next is a float entry, so fractional stack counts pass the config range
            // of 4 to 6.
            if (sync != null) try { sync.AddConfigEntry(COLD_SNAP_RADIUS); } catch (Exception) { }ByName["COLD_SNAP_RADIUS"] = (ConfigEntryBase)COLD_SNAP_RADIUS;COLD_STEEL_SHATTER_BONUS = cfg.Bind("05 - Crusher", "L40 Cold Steel Shatter Bonus", 1f, new ConfigDescription("extra damage of the hit that shatters a frozen target, at star rank 1 (1 = +100%); stars raise it to +150% / +200%.", new AcceptableValueRange<float>(0.8f, 1.2f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_SHATTER_BONUS); } catch (Exception) { }ByName["COLD_STEEL_SHATTER_BONUS"] = (ConfigEntryBase)COLD_STEEL_SHATTER_BONUS;COLD_STEEL_MAX_STACKS = cfg.Bind("05 - Crusher", "L40 Cold Steel Stacks To Freeze", 5f, new ConfigDescription("Frost stacks that freeze the target.", new AcceptableValueRange<float>(4f, 6f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_MAX_STACKS); } catch (Exception) { }ByName["COLD_STEEL_MAX_STACKS"] = (ConfigEntryBase)COLD_STEEL_MAX_STACKS;COLD_STEEL_STACK_TIMEOUT = cfg.Bind("05 - Crusher", "L40 Cold Steel Stack Timeout", 5f, new ConfigDescription("seconds after the last hit before the Frost stacks wear off.", new AcceptableValueRange<float>(4f, 6f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_STACK_TIMEOUT); } catch (Exception) { }ByName["COLD_STEEL_STACK_TIMEOUT"] = (ConfigEntryBase)COLD_STEEL_STACK_TIMEOUT;COLD_STEEL_FREEZE_DURATION = cfg.Bind("05 - Crusher", "L40 Cold Steel Freeze Duration", 3f, new ConfigDescription("seconds a frozen target stays frozen if nobody shatters it.", new AcceptableValueRange<float>(2.4f, 3.6f)));
            // The boss freeze duration (1 s, range 0.8 to 1.2) and boss freeze cooldown (10 s,
            // range 8 to 12) are independent of the normal 3 s freeze.
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_FREEZE_DURATION); } catch (Exception) { }ByName["COLD_STEEL_FREEZE_DURATION"] = (ConfigEntryBase)COLD_STEEL_FREEZE_DURATION;COLD_STEEL_BOSS_FREEZE_DURATION = cfg.Bind("05 - Crusher", "L40 Cold Steel Boss Freeze Duration", 1f, new ConfigDescription("seconds a boss stays frozen if nobody shatters it.", new AcceptableValueRange<float>(0.8f, 1.2f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_BOSS_FREEZE_DURATION); } catch (Exception) { }ByName["COLD_STEEL_BOSS_FREEZE_DURATION"] = (ConfigEntryBase)COLD_STEEL_BOSS_FREEZE_DURATION;COLD_STEEL_BOSS_FREEZE_COOLDOWN = cfg.Bind("05 - Crusher", "L40 Cold Steel Boss Freeze Cooldown", 10f, new ConfigDescription("seconds from a boss's freeze until it can be frozen again, whoever swings the hammer. Frost stacks still slow it meanwhile.", new AcceptableValueRange<float>(8f, 12f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_BOSS_FREEZE_COOLDOWN); } catch (Exception) { }ByName["COLD_STEEL_BOSS_FREEZE_COOLDOWN"] = (ConfigEntryBase)COLD_STEEL_BOSS_FREEZE_COOLDOWN;COLD_STEEL_SLOW_PER_STACK = cfg.Bind("05 - Crusher", "L40 Cold Steel Slow Per Stack", 0.04f, new ConfigDescription("movement slow per Frost stack at star rank 1 (0.04 = 4%); stars raise it to 6% / 8%. Works on bosses.", new AcceptableValueRange<float>(0.032f, 0.048f)));
            // The slow lasts 2.5 s after the freeze ends, with range 2 to 3. The Earthshaker
            // values follow, with an attack-speed multiplier of 1.1 limited to 1.08 to 1.12.
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_SLOW_PER_STACK); } catch (Exception) { }ByName["COLD_STEEL_SLOW_PER_STACK"] = (ConfigEntryBase)COLD_STEEL_SLOW_PER_STACK;COLD_STEEL_SLOW_LINGER = cfg.Bind("05 - Crusher", "L40 Cold Steel Slow Linger", 2.5f, new ConfigDescription("seconds the full stacks' slow lingers after the ice breaks (shattered or thawed).", new AcceptableValueRange<float>(2f, 3f)));
            if (sync != null) try { sync.AddConfigEntry(COLD_STEEL_SLOW_LINGER); } catch (Exception) { }ByName["COLD_STEEL_SLOW_LINGER"] = (ConfigEntryBase)COLD_STEEL_SLOW_LINGER;EARTHSHAKER_DAMAGE_BONUS = cfg.Bind("05 - Crusher", "L50 Earthshaker Damage Bonus", 0.15f, new ConfigDescription("bonus blunt damage. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(EARTHSHAKER_DAMAGE_BONUS); } catch (Exception) { }ByName["EARTHSHAKER_DAMAGE_BONUS"] = (ConfigEntryBase)EARTHSHAKER_DAMAGE_BONUS;EARTHSHAKER_ATTACK_SPEED = cfg.Bind("05 - Crusher", "L50 Earthshaker Attack Speed", 1.1f, new ConfigDescription("attack speed multiplier while active. 1.1 = +10%.", new AcceptableValueRange<float>(1.08f, 1.12f)));
            if (sync != null) try { sync.AddConfigEntry(EARTHSHAKER_ATTACK_SPEED); } catch (Exception) { }ByName["EARTHSHAKER_ATTACK_SPEED"] = (ConfigEntryBase)EARTHSHAKER_ATTACK_SPEED;EARTHSHAKER_DURATION = cfg.Bind("05 - Crusher", "L50 Earthshaker Duration", 5f, new ConfigDescription("duration in seconds.", new AcceptableValueRange<float>(4f, 6f)));
            // The Executioner section starts. CHOPPERS_TRAINING_TREE_BONUS is bound right after
            // the combat bonus and registered in ByName like the rest, although no _v getter reads
            // it.
            if (sync != null) try { sync.AddConfigEntry(EARTHSHAKER_DURATION); } catch (Exception) { }ByName["EARTHSHAKER_DURATION"] = (ConfigEntryBase)EARTHSHAKER_DURATION;CHOPPERS_TRAINING_DAMAGE_BONUS = cfg.Bind("06 - Executioner", "L10 Choppers Training Damage Bonus", 0.08f, new ConfigDescription("axe combat damage bonus at 1 star (stars: 16%, 24%). 0.08 = +8%.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            if (sync != null) try { sync.AddConfigEntry(CHOPPERS_TRAINING_DAMAGE_BONUS); } catch (Exception) { }ByName["CHOPPERS_TRAINING_DAMAGE_BONUS"] = (ConfigEntryBase)CHOPPERS_TRAINING_DAMAGE_BONUS;CHOPPERS_TRAINING_TREE_BONUS = cfg.Bind("06 - Executioner", "L10 Choppers Training Tree Damage Bonus", 0.15f, new ConfigDescription("axe damage to trees, logs and stumps at 1 star (stars: 30%, 45%). 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(CHOPPERS_TRAINING_TREE_BONUS); } catch (Exception) { }ByName["CHOPPERS_TRAINING_TREE_BONUS"] = (ConfigEntryBase)CHOPPERS_TRAINING_TREE_BONUS;WOODSMANS_CARRY_WEIGHT_REDUCTION = cfg.Bind("06 - Executioner", "L20 Woodsmans Carry Axe Weight Cut", 0.2f, new ConfigDescription("how much lighter carried axes are at 1 star (stars: 40%, 60%). 0.2 = 20% less weight.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            // WOODSMANS_CARRY_WOOD_REDUCTION is bound here with 0.25 and range 0.2 to 0.3. It is
            // registered in ByName on the next line and has no _v getter.
            if (sync != null) try { sync.AddConfigEntry(WOODSMANS_CARRY_WEIGHT_REDUCTION); } catch (Exception) { }ByName["WOODSMANS_CARRY_WEIGHT_REDUCTION"] = (ConfigEntryBase)WOODSMANS_CARRY_WEIGHT_REDUCTION;WOODSMANS_CARRY_WOOD_REDUCTION = cfg.Bind("06 - Executioner", "L20 Woodsmans Carry Wood Weight Cut", 0.25f, new ConfigDescription("how much lighter carried wood is at 1 star (stars: 50%, 75%). 0.25 = 25% less weight.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(WOODSMANS_CARRY_WOOD_REDUCTION); } catch (Exception) { }ByName["WOODSMANS_CARRY_WOOD_REDUCTION"] = (ConfigEntryBase)WOODSMANS_CARRY_WOOD_REDUCTION;RENDING_RHYTHM_PER_STACK = cfg.Bind("06 - Executioner", "L30 Rending Rhythm Damage Per Stack", 0.015f, new ConfigDescription("damage bonus per stack at 1 star (stars: 2%, 2.5%). 0.015 = +1.5% per stack.", new AcceptableValueRange<float>(0.012f, 0.018f)));
            // The Rending Rhythm cap is an int with range 12 to 15, so the file can lower the
            // default of 15 but not raise it.
            if (sync != null) try { sync.AddConfigEntry(RENDING_RHYTHM_PER_STACK); } catch (Exception) { }ByName["RENDING_RHYTHM_PER_STACK"] = (ConfigEntryBase)RENDING_RHYTHM_PER_STACK;RENDING_RHYTHM_MAX_STACKS = cfg.Bind("06 - Executioner", "L30 Rending Rhythm Stack Cap", 15, new ConfigDescription("maximum stack count (icons exist for 1-15).", new AcceptableValueRange<int>(12, 15)));
            // RENDING_RHYTHM_DURATION is bound on this line, but its sync and ByName steps run
            // only after the speed-per-stack entry is bound on the next line. If that next Bind
            // threw, the duration field would be set and readable through its getter but missing
            // from name lookups.
            if (sync != null) try { sync.AddConfigEntry(RENDING_RHYTHM_MAX_STACKS); } catch (Exception) { }ByName["RENDING_RHYTHM_MAX_STACKS"] = (ConfigEntryBase)RENDING_RHYTHM_MAX_STACKS;RENDING_RHYTHM_DURATION = cfg.Bind("06 - Executioner", "L30 Rending Rhythm Stack Time", 8f, new ConfigDescription("seconds the stacks last at 1 star (stars: 10s, 12s); every hit refreshes them.", new AcceptableValueRange<float>(6.4f, 9.6f)));
            // This line holds only a Bind, because the previous line ended with the duration's
            // Bind rather than with a sync step.
            RENDING_RHYTHM_SPEED_PER_STACK = cfg.Bind("06 - Executioner", "L30 Rending Rhythm Attack Speed Per Stack", 0.015f, new ConfigDescription("axe attack speed per stack at 1 star (stars: 2%, 2.5%). 0.015 = +1.5% per stack.", new AcceptableValueRange<float>(0.012f, 0.018f)));
            // After the speed entry's sync and ByName steps, the deferred sync and ByName steps
            // for RENDING_RHYTHM_DURATION run, and then HEMORRHAGE_PERCENT is bound.
            if (sync != null) try { sync.AddConfigEntry(RENDING_RHYTHM_SPEED_PER_STACK); } catch (Exception) { }ByName["RENDING_RHYTHM_SPEED_PER_STACK"] = (ConfigEntryBase)RENDING_RHYTHM_SPEED_PER_STACK;if (sync != null) try { sync.AddConfigEntry(RENDING_RHYTHM_DURATION); } catch (Exception) { }ByName["RENDING_RHYTHM_DURATION"] = (ConfigEntryBase)RENDING_RHYTHM_DURATION;HEMORRHAGE_PERCENT = cfg.Bind("06 - Executioner", "L40 Hemorrhage Bleed Per Stack", 0.01f, new ConfigDescription("bleed of one stack every second, as a fraction of the hit, at 1 star (stars: 1.5%, 2%). 0.01 = 1%.", new AcceptableValueRange<float>(0.008f, 0.012f)));
            if (sync != null) try { sync.AddConfigEntry(HEMORRHAGE_PERCENT); } catch (Exception) { }ByName["HEMORRHAGE_PERCENT"] = (ConfigEntryBase)HEMORRHAGE_PERCENT;HEMORRHAGE_DURATION = cfg.Bind("06 - Executioner", "L40 Hemorrhage Duration", 5f, new ConfigDescription("bleed duration in seconds; the bleed ticks once a second and every hit refreshes it.", new AcceptableValueRange<float>(4f, 6f)));
            // The Hemorrhage ceiling is an int, range 12 to 18, while its description says wounds
            // are drawn only up to 15. The stacks added per two-handed hit, bound next, is an int
            // with range 2 to 4.
            if (sync != null) try { sync.AddConfigEntry(HEMORRHAGE_DURATION); } catch (Exception) { }ByName["HEMORRHAGE_DURATION"] = (ConfigEntryBase)HEMORRHAGE_DURATION;HEMORRHAGE_MAX_STACKS = cfg.Bind("06 - Executioner", "L40 Hemorrhage Max Stacks", 15, new ConfigDescription("bleed stacks any weapon can build on a target. The wounds drawn stop at 15.", new AcceptableValueRange<int>(12, 18)));
            if (sync != null) try { sync.AddConfigEntry(HEMORRHAGE_MAX_STACKS); } catch (Exception) { }ByName["HEMORRHAGE_MAX_STACKS"] = (ConfigEntryBase)HEMORRHAGE_MAX_STACKS;HEMORRHAGE_STACKS_PER_HEAVY_HIT = cfg.Bind("06 - Executioner", "L40 Hemorrhage Stacks Per Two-Handed Hit", 3, new ConfigDescription("bleed stacks one hit of a slow two-handed weapon adds (dual axes, dual knives and claws add 1).", new AcceptableValueRange<int>(2, 4)));
            if (sync != null) try { sync.AddConfigEntry(HEMORRHAGE_STACKS_PER_HEAVY_HIT); } catch (Exception) { }ByName["HEMORRHAGE_STACKS_PER_HEAVY_HIT"] = (ConfigEntryBase)HEMORRHAGE_STACKS_PER_HEAVY_HIT;EXECUTE_DAMAGE_BONUS = cfg.Bind("06 - Executioner", "L50 Execute Damage Bonus", 0.15f, new ConfigDescription("bonus damage against low-health targets. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(EXECUTE_DAMAGE_BONUS); } catch (Exception) { }ByName["EXECUTE_DAMAGE_BONUS"] = (ConfigEntryBase)EXECUTE_DAMAGE_BONUS;EXECUTE_LOW_HEALTH_BONUS = cfg.Bind("06 - Executioner", "L50 Execute Low Health Bonus", 0.1f, new ConfigDescription("extra damage against targets below the execute threshold, at star rank 1 (0.1 = +10%); stars raise it to +15% / +20%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // The execute threshold is a health fraction, 0.4 with range 0.32 to 0.48. The Lancer
            // section starts with the next Bind.
            if (sync != null) try { sync.AddConfigEntry(EXECUTE_LOW_HEALTH_BONUS); } catch (Exception) { }ByName["EXECUTE_LOW_HEALTH_BONUS"] = (ConfigEntryBase)EXECUTE_LOW_HEALTH_BONUS;EXECUTE_THRESHOLD = cfg.Bind("06 - Executioner", "L50 Execute Threshold", 0.4f, new ConfigDescription("health fraction below which the execute bonus applies. 0.4 = 40%.", new AcceptableValueRange<float>(0.32f, 0.48f)));
            if (sync != null) try { sync.AddConfigEntry(EXECUTE_THRESHOLD); } catch (Exception) { }ByName["EXECUTE_THRESHOLD"] = (ConfigEntryBase)EXECUTE_THRESHOLD;REACH_ADVANTAGE_DAMAGE_BONUS = cfg.Bind("07 - Lancer", "L10 Reach Advantage Damage Bonus", 0.08f, new ConfigDescription("spear and polearm damage bonus at level 10. 0.08 = +8%.", new AcceptableValueRange<float>(0.064f, 0.096f)));
            // BALANCED_GRIP_AUTO_EQUIP uses the Bind overload that takes a plain description
            // string, so no AcceptableValueRange is attached.
            if (sync != null) try { sync.AddConfigEntry(REACH_ADVANTAGE_DAMAGE_BONUS); } catch (Exception) { }ByName["REACH_ADVANTAGE_DAMAGE_BONUS"] = (ConfigEntryBase)REACH_ADVANTAGE_DAMAGE_BONUS;BALANCED_GRIP_AUTO_EQUIP = cfg.Bind("07 - Lancer", "L20 Balanced Grip Auto Equip", true, "put a returned spear straight back in your hand, so the next throw needs no manual re-equip. A missed spear recalled from the ground is also equipped when the hand is empty.");
            // Spear recall timeout: 6 s with range 4.8 to 7.2. The Spear Storm per-stack bonus
            // that follows is 0.03, range 0.024 to 0.036.
            if (sync != null) try { sync.AddConfigEntry(BALANCED_GRIP_AUTO_EQUIP); } catch (Exception) { }ByName["BALANCED_GRIP_AUTO_EQUIP"] = (ConfigEntryBase)BALANCED_GRIP_AUTO_EQUIP;SPEAR_RECALL_TIMEOUT = cfg.Bind("07 - Lancer", "L20 Spear Recall Timeout", 6f, new ConfigDescription("seconds a missed spear waits on the ground before it returns to you automatically (stars shorten it).", new AcceptableValueRange<float>(4.8f, 7.2f)));
            if (sync != null) try { sync.AddConfigEntry(SPEAR_RECALL_TIMEOUT); } catch (Exception) { }ByName["SPEAR_RECALL_TIMEOUT"] = (ConfigEntryBase)SPEAR_RECALL_TIMEOUT;SPEAR_STORM_PER_STACK = cfg.Bind("07 - Lancer", "L30 Spear Storm Per Stack", 0.03f, new ConfigDescription("bonus per stack, attack speed for spears and stagger for polearms. 0.03 = 3%.", new AcceptableValueRange<float>(0.024f, 0.036f)));
            // The Spear Storm cap is an int with range 4 to 6, followed by a 5 s duration with
            // range 4 to 6.
            if (sync != null) try { sync.AddConfigEntry(SPEAR_STORM_PER_STACK); } catch (Exception) { }ByName["SPEAR_STORM_PER_STACK"] = (ConfigEntryBase)SPEAR_STORM_PER_STACK;SPEAR_STORM_MAX_STACKS = cfg.Bind("07 - Lancer", "L30 Spear Storm Max Stacks", 5, new ConfigDescription("maximum stack count.", new AcceptableValueRange<int>(4, 6)));
            if (sync != null) try { sync.AddConfigEntry(SPEAR_STORM_MAX_STACKS); } catch (Exception) { }ByName["SPEAR_STORM_MAX_STACKS"] = (ConfigEntryBase)SPEAR_STORM_MAX_STACKS;SPEAR_STORM_DURATION = cfg.Bind("07 - Lancer", "L30 Spear Storm Duration", 5f, new ConfigDescription("seconds the stacks last.", new AcceptableValueRange<float>(4f, 6f)));
            if (sync != null) try { sync.AddConfigEntry(SPEAR_STORM_DURATION); } catch (Exception) { }ByName["SPEAR_STORM_DURATION"] = (ConfigEntryBase)SPEAR_STORM_DURATION;STORMPOINT_LIGHTNING_PERCENT = cfg.Bind("07 - Lancer", "L40 Stormpoint Lightning Percent", 0.12f, new ConfigDescription("lightning damage as a fraction of the hit. 0.12 = 12%.", new AcceptableValueRange<float>(0.096f, 0.144f)));
            if (sync != null) try { sync.AddConfigEntry(STORMPOINT_LIGHTNING_PERCENT); } catch (Exception) { }ByName["STORMPOINT_LIGHTNING_PERCENT"] = (ConfigEntryBase)STORMPOINT_LIGHTNING_PERCENT;IMPALING_MOMENTUM_BONUS = cfg.Bind("07 - Lancer", "L50 Impaling Momentum Bonus", 0.1f, new ConfigDescription("bonus damage on qualifying hits. 0.1 = +10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            // The Impaling Momentum throw distance is in metres, 15 with range 12 to 18. The
            // Electrified entries bound next carry no level prefix in their keys.
            if (sync != null) try { sync.AddConfigEntry(IMPALING_MOMENTUM_BONUS); } catch (Exception) { }ByName["IMPALING_MOMENTUM_BONUS"] = (ConfigEntryBase)IMPALING_MOMENTUM_BONUS;IMPALING_MOMENTUM_THROW_DISTANCE = cfg.Bind("07 - Lancer", "L50 Impaling Momentum Throw Distance", 15f, new ConfigDescription("distance in metres above which a thrown hit qualifies.", new AcceptableValueRange<float>(12f, 18f)));
            if (sync != null) try { sync.AddConfigEntry(IMPALING_MOMENTUM_THROW_DISTANCE); } catch (Exception) { }ByName["IMPALING_MOMENTUM_THROW_DISTANCE"] = (ConfigEntryBase)IMPALING_MOMENTUM_THROW_DISTANCE;ELECTRIFIED_DISCHARGE_MULTIPLIER = cfg.Bind("07 - Lancer", "Electrified Discharge Multiplier", 3f, new ConfigDescription("no rank scaling.", new AcceptableValueRange<float>(2.4f, 3.6f)));
            // Electrified Stacks To Discharge is an int, 15 with range 12 to 18. The Spear Mastery
            // velocity of 1.15 that follows is limited to 1.12 to 1.18.
            if (sync != null) try { sync.AddConfigEntry(ELECTRIFIED_DISCHARGE_MULTIPLIER); } catch (Exception) { }ByName["ELECTRIFIED_DISCHARGE_MULTIPLIER"] = (ConfigEntryBase)ELECTRIFIED_DISCHARGE_MULTIPLIER;ELECTRIFIED_STACKS_TO_DISCHARGE = cfg.Bind("07 - Lancer", "Electrified Stacks TO Discharge", 15, new ConfigDescription("never star-scaled.", new AcceptableValueRange<int>(12, 18)));
            if (sync != null) try { sync.AddConfigEntry(ELECTRIFIED_STACKS_TO_DISCHARGE); } catch (Exception) { }ByName["ELECTRIFIED_STACKS_TO_DISCHARGE"] = (ConfigEntryBase)ELECTRIFIED_STACKS_TO_DISCHARGE;SPEAR_MASTERY_VELOCITY = cfg.Bind("07 - Lancer", "Spear Mastery Velocity", 1.15f, new ConfigDescription("throw velocity multiplier. 1.15 = 15% faster.", new AcceptableValueRange<float>(1.12f, 1.18f)));
            // The SwordMaster section starts with Blade Training's 0.07, range 0.056 to 0.084.
            if (sync != null) try { sync.AddConfigEntry(SPEAR_MASTERY_VELOCITY); } catch (Exception) { }ByName["SPEAR_MASTERY_VELOCITY"] = (ConfigEntryBase)SPEAR_MASTERY_VELOCITY;BLADE_TRAINING_DAMAGE_BONUS = cfg.Bind("08 - SwordMaster", "L10 Blade Training Damage Bonus", 0.07f, new ConfigDescription("sword damage bonus at level 10. 0.07 = +7%.", new AcceptableValueRange<float>(0.056f, 0.084f)));
            if (sync != null) try { sync.AddConfigEntry(BLADE_TRAINING_DAMAGE_BONUS); } catch (Exception) { }ByName["BLADE_TRAINING_DAMAGE_BONUS"] = (ConfigEntryBase)BLADE_TRAINING_DAMAGE_BONUS;DUELIST_STAMINA_REDUCTION = cfg.Bind("08 - SwordMaster", "L20 Duelist Stamina Reduction", 0.1f, new ConfigDescription("sword stamina cost reduction. 0.1 = -10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            if (sync != null) try { sync.AddConfigEntry(DUELIST_STAMINA_REDUCTION); } catch (Exception) { }ByName["DUELIST_STAMINA_REDUCTION"] = (ConfigEntryBase)DUELIST_STAMINA_REDUCTION;RIPOSTE_1H_DAMAGE = cfg.Bind("08 - SwordMaster", "L30 Riposte 1H Damage", 0.3f, new ConfigDescription("bonus damage with a one-handed sword. 0.3 = +30%.", new AcceptableValueRange<float>(0.24f, 0.36f)));
            // The two-handed riposte has its own damage (0.5) and stagger (0.25) entries. The
            // riposte window, bound after them, is 2 s with range 1.6 to 2.4.
            if (sync != null) try { sync.AddConfigEntry(RIPOSTE_1H_DAMAGE); } catch (Exception) { }ByName["RIPOSTE_1H_DAMAGE"] = (ConfigEntryBase)RIPOSTE_1H_DAMAGE;RIPOSTE_2H_DAMAGE = cfg.Bind("08 - SwordMaster", "L30 Riposte 2H Damage", 0.5f, new ConfigDescription("bonus damage of a two-handed sword special attack after a parry. 0.5 = +50% (special only, so it is bigger than one-handed).", new AcceptableValueRange<float>(0.4f, 0.6f)));
            if (sync != null) try { sync.AddConfigEntry(RIPOSTE_2H_DAMAGE); } catch (Exception) { }ByName["RIPOSTE_2H_DAMAGE"] = (ConfigEntryBase)RIPOSTE_2H_DAMAGE;RIPOSTE_2H_STAGGER = cfg.Bind("08 - SwordMaster", "L30 Riposte 2H Stagger", 0.25f, new ConfigDescription("extra stagger from a two-handed riposte. 0.25 = +25%.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(RIPOSTE_2H_STAGGER); } catch (Exception) { }ByName["RIPOSTE_2H_STAGGER"] = (ConfigEntryBase)RIPOSTE_2H_STAGGER;RIPOSTE_DURATION = cfg.Bind("08 - SwordMaster", "L30 Riposte Duration", 2f, new ConfigDescription("seconds the window stays open after a block.", new AcceptableValueRange<float>(1.6f, 2.4f)));
            if (sync != null) try { sync.AddConfigEntry(RIPOSTE_DURATION); } catch (Exception) { }ByName["RIPOSTE_DURATION"] = (ConfigEntryBase)RIPOSTE_DURATION;SEARING_EDGE_FIRE_PERCENT = cfg.Bind("08 - SwordMaster", "L40 Searing Edge Fire Percent", 0.12f, new ConfigDescription("fire damage as a fraction of the hit. 0.12 = 12%.", new AcceptableValueRange<float>(0.096f, 0.144f)));
            // Dancing Steel speed is 1.15, limited to 1.12 to 1.18. The parry damage (0.1) and
            // parry duration (5 s) use the 20% band.
            if (sync != null) try { sync.AddConfigEntry(SEARING_EDGE_FIRE_PERCENT); } catch (Exception) { }ByName["SEARING_EDGE_FIRE_PERCENT"] = (ConfigEntryBase)SEARING_EDGE_FIRE_PERCENT;DANCING_STEEL_ATTACK_SPEED = cfg.Bind("08 - SwordMaster", "L50 Dancing Steel Attack Speed", 1.15f, new ConfigDescription("attack speed multiplier. 1.15 = +15%.", new AcceptableValueRange<float>(1.12f, 1.18f)));
            if (sync != null) try { sync.AddConfigEntry(DANCING_STEEL_ATTACK_SPEED); } catch (Exception) { }ByName["DANCING_STEEL_ATTACK_SPEED"] = (ConfigEntryBase)DANCING_STEEL_ATTACK_SPEED;DANCING_STEEL_PARRY_DAMAGE = cfg.Bind("08 - SwordMaster", "L50 Dancing Steel Parry Damage", 0.1f, new ConfigDescription("damage bonus after a parry. 0.1 = +10%.", new AcceptableValueRange<float>(0.08f, 0.12f)));
            if (sync != null) try { sync.AddConfigEntry(DANCING_STEEL_PARRY_DAMAGE); } catch (Exception) { }ByName["DANCING_STEEL_PARRY_DAMAGE"] = (ConfigEntryBase)DANCING_STEEL_PARRY_DAMAGE;DANCING_STEEL_PARRY_DURATION = cfg.Bind("08 - SwordMaster", "L50 Dancing Steel Parry Duration", 5f, new ConfigDescription("seconds the parry bonus lasts.", new AcceptableValueRange<float>(4f, 6f)));
            // The Warlock section starts with Forbidden Knowledge at 0.07, range 0.056 to 0.084.
            if (sync != null) try { sync.AddConfigEntry(DANCING_STEEL_PARRY_DURATION); } catch (Exception) { }ByName["DANCING_STEEL_PARRY_DURATION"] = (ConfigEntryBase)DANCING_STEEL_PARRY_DURATION;FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS = cfg.Bind("09 - Warlock", "L10 Forbidden Knowledge Damage Bonus", 0.07f, new ConfigDescription("summon damage bonus for forbidden knowledge. 0.07 = +7%.", new AcceptableValueRange<float>(0.056f, 0.084f)));
            if (sync != null) try { sync.AddConfigEntry(FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS); } catch (Exception) { }ByName["FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS"] = (ConfigEntryBase)FORBIDDEN_KNOWLEDGE_DAMAGE_BONUS;BLOOD_FEAST_FOOD_HEALTH_BONUS = cfg.Bind("09 - Warlock", "L20 Blood Feast Food Health Bonus", 0.15f, new ConfigDescription("food health bonus. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(BLOOD_FEAST_FOOD_HEALTH_BONUS); } catch (Exception) { }ByName["BLOOD_FEAST_FOOD_HEALTH_BONUS"] = (ConfigEntryBase)BLOOD_FEAST_FOOD_HEALTH_BONUS;BLOOD_FEAST_REGEN_BONUS = cfg.Bind("09 - Warlock", "L20 Blood Feast Regen Bonus", 0.15f, new ConfigDescription("food health regeneration bonus. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(BLOOD_FEAST_REGEN_BONUS); } catch (Exception) { }ByName["BLOOD_FEAST_REGEN_BONUS"] = (ConfigEntryBase)BLOOD_FEAST_REGEN_BONUS;BLOOD_PACT_BONUS = cfg.Bind("09 - Warlock", "L30 Blood Pact Bonus", 0.2f, new ConfigDescription("damage bonus after a health sacrifice. 0.2 = +20%.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            if (sync != null) try { sync.AddConfigEntry(BLOOD_PACT_BONUS); } catch (Exception) { }ByName["BLOOD_PACT_BONUS"] = (ConfigEntryBase)BLOOD_PACT_BONUS;BLOOD_PACT_DURATION = cfg.Bind("09 - Warlock", "L30 Blood Pact Duration", 8f, new ConfigDescription("duration in seconds.", new AcceptableValueRange<float>(6.4f, 9.6f)));
            // The Dark Efficiency range of 0.72 to 1.08 lets the file set a multiplier above 1.
            // The Bloodwell threshold bound next is an int with range 3 to 5.
            if (sync != null) try { sync.AddConfigEntry(BLOOD_PACT_DURATION); } catch (Exception) { }ByName["BLOOD_PACT_DURATION"] = (ConfigEntryBase)BLOOD_PACT_DURATION;DARK_EFFICIENCY_EITR_MULT = cfg.Bind("09 - Warlock", "L40 Dark Efficiency Eitr Mult", 0.9f, new ConfigDescription("blood magic eitr cost multiplier. 0.9 = 10% cheaper.", new AcceptableValueRange<float>(0.72f, 1.08f)));
            if (sync != null) try { sync.AddConfigEntry(DARK_EFFICIENCY_EITR_MULT); } catch (Exception) { }ByName["DARK_EFFICIENCY_EITR_MULT"] = (ConfigEntryBase)DARK_EFFICIENCY_EITR_MULT;BLOODWELL_THRESHOLD = cfg.Bind("09 - Warlock", "L50 Bloodwell Threshold", 4, new ConfigDescription("charges required to trigger Sanguine Reclamation.", new AcceptableValueRange<int>(3, 5)));
            // The high-sacrifice threshold is a fraction of maximum health, 0.15 with range 0.12
            // to 0.18. The three Sanguine Reclamation entries after it are a lifesteal fraction, a
            // duration in seconds and a heal cap per second.
            if (sync != null) try { sync.AddConfigEntry(BLOODWELL_THRESHOLD); } catch (Exception) { }ByName["BLOODWELL_THRESHOLD"] = (ConfigEntryBase)BLOODWELL_THRESHOLD;HIGH_SACRIFICE_PERCENT_THRESHOLD = cfg.Bind("09 - Warlock", "L50 High Sacrifice Percent Threshold", 0.15f, new ConfigDescription("Fraction of max health that counts as a high sacrifice. 0.15 = 15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(HIGH_SACRIFICE_PERCENT_THRESHOLD); } catch (Exception) { }ByName["HIGH_SACRIFICE_PERCENT_THRESHOLD"] = (ConfigEntryBase)HIGH_SACRIFICE_PERCENT_THRESHOLD;SANGUINE_RECLAMATION_LIFESTEAL_PERCENT = cfg.Bind("09 - Warlock", "L50 Sanguine Reclamation Lifesteal Percent", 0.05f, new ConfigDescription("damage converted into healing. 0.05 = 5%.", new AcceptableValueRange<float>(0.04f, 0.06f)));
            if (sync != null) try { sync.AddConfigEntry(SANGUINE_RECLAMATION_LIFESTEAL_PERCENT); } catch (Exception) { }ByName["SANGUINE_RECLAMATION_LIFESTEAL_PERCENT"] = (ConfigEntryBase)SANGUINE_RECLAMATION_LIFESTEAL_PERCENT;SANGUINE_RECLAMATION_DURATION = cfg.Bind("09 - Warlock", "L50 Sanguine Reclamation Duration", 20f, new ConfigDescription("duration in seconds.", new AcceptableValueRange<float>(16f, 24f)));
            if (sync != null) try { sync.AddConfigEntry(SANGUINE_RECLAMATION_DURATION); } catch (Exception) { }ByName["SANGUINE_RECLAMATION_DURATION"] = (ConfigEntryBase)SANGUINE_RECLAMATION_DURATION;SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC = cfg.Bind("09 - Warlock", "L50 Sanguine Reclamation Heal Cap Per Sec", 5f, new ConfigDescription("maximum health restored per second.", new AcceptableValueRange<float>(4f, 6f)));
            // The Wizard section starts with Eitr Weave at 0.07. Arcane Nourishment follows with
            // 0.15, range 0.12 to 0.18.
            if (sync != null) try { sync.AddConfigEntry(SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC); } catch (Exception) { }ByName["SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC"] = (ConfigEntryBase)SANGUINE_RECLAMATION_HEAL_CAP_PER_SEC;EITR_WEAVE_DAMAGE_BONUS = cfg.Bind("10 - Wizard", "L10 Eitr Weave Damage Bonus", 0.07f, new ConfigDescription("elemental magic damage bonus at level 10. 0.07 = +7%.", new AcceptableValueRange<float>(0.056f, 0.084f)));
            if (sync != null) try { sync.AddConfigEntry(EITR_WEAVE_DAMAGE_BONUS); } catch (Exception) { }ByName["EITR_WEAVE_DAMAGE_BONUS"] = (ConfigEntryBase)EITR_WEAVE_DAMAGE_BONUS;ARCANE_NOURISHMENT_FOOD_EITR_BONUS = cfg.Bind("10 - Wizard", "L20 Arcane Nourishment Food Eitr Bonus", 0.15f, new ConfigDescription("extra eitr from food for a level-20 Wizard. 0.15 = +15%.", new AcceptableValueRange<float>(0.12f, 0.18f)));
            if (sync != null) try { sync.AddConfigEntry(ARCANE_NOURISHMENT_FOOD_EITR_BONUS); } catch (Exception) { }ByName["ARCANE_NOURISHMENT_FOOD_EITR_BONUS"] = (ConfigEntryBase)ARCANE_NOURISHMENT_FOOD_EITR_BONUS;ARCANE_SURGE_DURATION = cfg.Bind("10 - Wizard", "L30 Arcane Surge Duration", 6f, new ConfigDescription("duration in seconds.", new AcceptableValueRange<float>(4.8f, 7.2f)));
            if (sync != null) try { sync.AddConfigEntry(ARCANE_SURGE_DURATION); } catch (Exception) { }ByName["ARCANE_SURGE_DURATION"] = (ConfigEntryBase)ARCANE_SURGE_DURATION;ARCANE_SURGE_REGEN_BONUS = cfg.Bind("10 - Wizard", "L30 Arcane Surge Regen Bonus", 0.25f, new ConfigDescription("eitr regeneration bonus. 0.25 = +25%.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            // Arcane Efficiency matches Dark Efficiency: a 0.9 cost multiplier with range 0.72 to
            // 1.08.
            if (sync != null) try { sync.AddConfigEntry(ARCANE_SURGE_REGEN_BONUS); } catch (Exception) { }ByName["ARCANE_SURGE_REGEN_BONUS"] = (ConfigEntryBase)ARCANE_SURGE_REGEN_BONUS;ARCANE_EFFICIENCY_EITR_MULT = cfg.Bind("10 - Wizard", "L40 Arcane Efficiency Eitr Mult", 0.9f, new ConfigDescription("elemental magic eitr cost multiplier. 0.9 = 10% cheaper.", new AcceptableValueRange<float>(0.72f, 1.08f)));
            if (sync != null) try { sync.AddConfigEntry(ARCANE_EFFICIENCY_EITR_MULT); } catch (Exception) { }ByName["ARCANE_EFFICIENCY_EITR_MULT"] = (ConfigEntryBase)ARCANE_EFFICIENCY_EITR_MULT;ARCHMAGE_AURA_DURATION = cfg.Bind("10 - Wizard", "L50 Archmage Aura Duration", 20f, new ConfigDescription("aura duration in seconds.", new AcceptableValueRange<float>(16f, 24f)));
            // The four Archmage thresholds are damage totals: fire 500 (400 to 600), frost 100 (80
            // to 120), lightning 200 (160 to 240) and poison 100 (80 to 120).
            if (sync != null) try { sync.AddConfigEntry(ARCHMAGE_AURA_DURATION); } catch (Exception) { }ByName["ARCHMAGE_AURA_DURATION"] = (ConfigEntryBase)ARCHMAGE_AURA_DURATION;ARCHMAGE_THRESHOLD = cfg.Bind("10 - Wizard", "L50 Archmage Threshold", 500f, new ConfigDescription("fire damage needed to trigger Immolation Aura.", new AcceptableValueRange<float>(400f, 600f)));
            if (sync != null) try { sync.AddConfigEntry(ARCHMAGE_THRESHOLD); } catch (Exception) { }ByName["ARCHMAGE_THRESHOLD"] = (ConfigEntryBase)ARCHMAGE_THRESHOLD;ARCHMAGE_THRESHOLD_FROST = cfg.Bind("10 - Wizard", "L50 Archmage Threshold Frost", 100f, new ConfigDescription("frost damage needed to trigger Frost Armor.", new AcceptableValueRange<float>(80f, 120f)));
            if (sync != null) try { sync.AddConfigEntry(ARCHMAGE_THRESHOLD_FROST); } catch (Exception) { }ByName["ARCHMAGE_THRESHOLD_FROST"] = (ConfigEntryBase)ARCHMAGE_THRESHOLD_FROST;ARCHMAGE_THRESHOLD_LIGHTNING = cfg.Bind("10 - Wizard", "L50 Archmage Threshold Lightning", 200f, new ConfigDescription("lightning damage needed to trigger Stormstride.", new AcceptableValueRange<float>(160f, 240f)));
            if (sync != null) try { sync.AddConfigEntry(ARCHMAGE_THRESHOLD_LIGHTNING); } catch (Exception) { }ByName["ARCHMAGE_THRESHOLD_LIGHTNING"] = (ConfigEntryBase)ARCHMAGE_THRESHOLD_LIGHTNING;ARCHMAGE_THRESHOLD_POISON = cfg.Bind("10 - Wizard", "L50 Archmage Threshold Poison", 100f, new ConfigDescription("poison damage needed to trigger Verdant Aura.", new AcceptableValueRange<float>(80f, 120f)));
            // The element effects have no level prefix in their keys. Frost Armor's 0.25 has range
            // 0.2 to 0.3, and the Immolation pulse damage of 15 has range 12 to 18.
            if (sync != null) try { sync.AddConfigEntry(ARCHMAGE_THRESHOLD_POISON); } catch (Exception) { }ByName["ARCHMAGE_THRESHOLD_POISON"] = (ConfigEntryBase)ARCHMAGE_THRESHOLD_POISON;FROST_ARMOR_BONUS = cfg.Bind("10 - Wizard", "Frost Armor Bonus", 0.25f, new ConfigDescription("armor bonus while the aura is active. 0.25 = +25%.", new AcceptableValueRange<float>(0.2f, 0.3f)));
            if (sync != null) try { sync.AddConfigEntry(FROST_ARMOR_BONUS); } catch (Exception) { }ByName["FROST_ARMOR_BONUS"] = (ConfigEntryBase)FROST_ARMOR_BONUS;IMMOLATION_AURA_DAMAGE = cfg.Bind("10 - Wizard", "Immolation Aura Damage", 15f, new ConfigDescription("fire damage per pulse.", new AcceptableValueRange<float>(12f, 18f)));
            if (sync != null) try { sync.AddConfigEntry(IMMOLATION_AURA_DAMAGE); } catch (Exception) { }ByName["IMMOLATION_AURA_DAMAGE"] = (ConfigEntryBase)IMMOLATION_AURA_DAMAGE;IMMOLATION_AURA_RADIUS = cfg.Bind("10 - Wizard", "Immolation Aura Radius", 5f, new ConfigDescription("radius in metres.", new AcceptableValueRange<float>(4f, 6f)));
            if (sync != null) try { sync.AddConfigEntry(IMMOLATION_AURA_RADIUS); } catch (Exception) { }ByName["IMMOLATION_AURA_RADIUS"] = (ConfigEntryBase)IMMOLATION_AURA_RADIUS;STORMSTRIDE_JUMP_BONUS = cfg.Bind("10 - Wizard", "Stormstride Jump Bonus", 0.2f, new ConfigDescription("jump height bonus. 0.2 = +20%.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            if (sync != null) try { sync.AddConfigEntry(STORMSTRIDE_JUMP_BONUS); } catch (Exception) { }ByName["STORMSTRIDE_JUMP_BONUS"] = (ConfigEntryBase)STORMSTRIDE_JUMP_BONUS;STORMSTRIDE_SPEED_BONUS = cfg.Bind("10 - Wizard", "Stormstride Speed Bonus", 0.2f, new ConfigDescription("movement speed bonus. 0.2 = +20%.", new AcceptableValueRange<float>(0.16f, 0.24f)));
            // The key reads "Verdant Aura Heal Per Star" while the field is
            // VERDANT_AURA_HEAL_PER_SEC. Both names refer to one entry with default 5 and range 4
            // to 6.
            if (sync != null) try { sync.AddConfigEntry(STORMSTRIDE_SPEED_BONUS); } catch (Exception) { }ByName["STORMSTRIDE_SPEED_BONUS"] = (ConfigEntryBase)STORMSTRIDE_SPEED_BONUS;VERDANT_AURA_HEAL_PER_SEC = cfg.Bind("10 - Wizard", "Verdant Aura Heal Per Star", 5f, new ConfigDescription("health restored per second at star rank 1; ranks 2 and 3 multiply it (5 / 10 / 15).", new AcceptableValueRange<float>(4f, 6f)));
            if (sync != null) try { sync.AddConfigEntry(VERDANT_AURA_HEAL_PER_SEC); } catch (Exception) { }ByName["VERDANT_AURA_HEAL_PER_SEC"] = (ConfigEntryBase)VERDANT_AURA_HEAL_PER_SEC;VERDANT_AURA_RADIUS = cfg.Bind("10 - Wizard", "Verdant Aura Radius", 8f, new ConfigDescription("radius in metres.", new AcceptableValueRange<float>(6.4f, 9.6f)));
            // The Shocked section uses the short keys "Max Stacks" and "Duration", which the
            // section name keeps apart from other keys. Max Stacks is a float with range 2.4 to
            // 3.6.
            if (sync != null) try { sync.AddConfigEntry(VERDANT_AURA_RADIUS); } catch (Exception) { }ByName["VERDANT_AURA_RADIUS"] = (ConfigEntryBase)VERDANT_AURA_RADIUS;SHOCKED_MAX_STACKS = cfg.Bind("11 - Shocked", "Max Stacks", 3f, new ConfigDescription("visible charge stacks on a Shocked target (looks only; the damage-taken bonus is the Storm Fletching / Stormpoint percentage).", new AcceptableValueRange<float>(2.4f, 3.6f)));
            if (sync != null) try { sync.AddConfigEntry(SHOCKED_MAX_STACKS); } catch (Exception) { }ByName["SHOCKED_MAX_STACKS"] = (ConfigEntryBase)SHOCKED_MAX_STACKS;SHOCKED_DURATION = cfg.Bind("11 - Shocked", "Duration", 5f, new ConfigDescription("seconds; every new stack refreshes it.", new AcceptableValueRange<float>(4f, 6f)));
            // This last statement syncs and registers SHOCKED_DURATION. If every Bind succeeded,
            // ByName now holds all the bound entries, and the catch that follows only logs through
            // Debug.LogError when a bind fails.
            if (sync != null) try { sync.AddConfigEntry(SHOCKED_DURATION); } catch (Exception) { }ByName["SHOCKED_DURATION"] = (ConfigEntryBase)SHOCKED_DURATION;
            }
            catch (Exception ex) { UnityEngine.Debug.LogError("[ValheimWeaponClasses] PerkConfig bind failed, using built-in defaults: " + ex); }
        }
    }
}
