/*
 * Declares the combat-marks settings and binds them to the BepInEx config file. Where a ServerSync
 * object is given, it also registers them to be synced from the server. Every getter works before
 * Bind: an unbound switch reads as on and an unbound number reads as its default, so callers may
 * read settings at any time. ArrowReturnTable parses the table text lazily and caches the result.
 * ArrowRulesChanged relays changes of the Arrow Rules switch once Bind has hooked it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    // Sections 12 and 13 of the settings, and the master switch the arrow
    // return rides.
    internal static class MarksConfig
    {
        /// <summary>
        /// Entries that share a section string are grouped under that heading in the config file.
        /// </summary>
        private const string Section = "12 - Combat marks";
        private const string LookSection = "13 - Combat marks, look";

        private static ConfigEntry<bool> _lodgedWeapons;
        private static ConfigEntry<int> _bodiesKept;
        private static ConfigEntry<bool> _keepBodies;
        private static ConfigEntry<bool> _hitWounds;
        private static ConfigEntry<bool> _classStatusLook;
        private static ConfigEntry<bool> _showWounds;
        private static ConfigEntry<bool> _keepBlood;
        private static ConfigEntry<bool> _lootGlow;
        private static ConfigEntry<bool> _arrowRules;
        private static ConfigEntry<float> _arrowBreakChance;
        private static ConfigEntry<float> _arrowHardBreakChance;
        private static ConfigEntry<string> _arrowReturnTable;
        private static ConfigEntry<bool> _arrowAutoPickup;
        /// <summary>
        /// The text that _table was parsed from; together they form a one-entry cache for
        /// ArrowReturnTable.
        /// </summary>
        private static string _tableText;
        private static Dictionary<string, string> _table;

        /// <summary>
        /// Reads as on until Bind has run; the switches below follow the same rule.
        /// </summary>
        public static bool LodgedWeapons { get { return _lodgedWeapons == null || _lodgedWeapons.Value; } }

        // Fires when the value changes.
        public static event Action ArrowRulesChanged;
        public static bool ArrowRules { get { return _arrowRules == null || _arrowRules.Value; } }
        public static float ArrowBreakChance { get { return _arrowBreakChance != null ? _arrowBreakChance.Value : 0.30f; } }
        public static float ArrowHardBreakChance { get { return _arrowHardBreakChance != null ? _arrowHardBreakChance.Value : 0.90f; } }
        /// <summary>
        /// From&gt;To pairs separated by ';'. Used both as the entry's default and as the table
        /// before Bind.
        /// </summary>
        public const string DefaultReturnTable = "ArrowFire>ArrowWood;ArrowPoison>ArrowObsidian;ArrowFrost>ArrowObsidian";
        public static IDictionary<string, string> ArrowReturnTable
        {
            get
            {
                // The text is reparsed only when it differs from the last parsed text. A changed
                // setting therefore takes effect on the next read, while repeated reads share one
                // dictionary.
                string text = _arrowReturnTable == null ? DefaultReturnTable : _arrowReturnTable.Value;
                if (_table == null || text != _tableText)
                {
                    // The type is named in full because inside this class the name ArrowRules
                    // would resolve to the property.
                    _table = ValheimClassObelisk.Marks.ArrowRules.ParseTable(text);
                    _tableText = text;
                }
                return _table;
            }
        }
        public static bool ArrowAutoPickup { get { return _arrowAutoPickup == null || _arrowAutoPickup.Value; } }

        public static bool KeepBodies { get { return _keepBodies == null || _keepBodies.Value; } }
        public static bool ClassStatusLook { get { return _classStatusLook == null || _classStatusLook.Value; } }
        public static bool ShowWounds { get { return _showWounds == null || _showWounds.Value; } }
        public static bool KeepBlood { get { return _keepBlood == null || _keepBlood.Value; } }
        public static bool LootGlow { get { return _lootGlow == null || _lootGlow.Value; } }
        public static bool HitWounds { get { return _hitWounds == null || _hitWounds.Value; } }

        // The bodies allowance: the setting when bodies are kept, 0 when they are
        // not.
        public static int BodiesKept { get { return KeepBodies ? (_bodiesKept != null ? _bodiesKept.Value : 20) : 0; } }

        /// <summary>
        /// With sync null, every entry is still bound but stays a local setting.
        /// </summary>
        public static void Bind(ConfigFile config, ConfigSync sync)
        {
            _keepBodies = config.Bind(Section, "Keep Bodies", true, "Dead creatures stay as bodies with their loot inside (hold Use near one to take it), as many as Bodies Kept allows. Off: the base game's death, the creature vanishes and drops its loot. The server decides this for everybody: bodies are part of the world all players share.");
            if (sync != null) sync.AddConfigEntry(_keepBodies);
            // AcceptableValueRange keeps the value between 0 and 200.
            _bodiesKept = config.Bind(Section, "Bodies Kept", 20, new ConfigDescription("How many dead bodies stay in the world at once. A body keeps its loot inside: hold Use near it to take it. When there are more, the oldest goes and drops its loot. 0: bodies vanish and drop their loot as in the base game. More than 20 can cost frame rate in long fights.", new AcceptableValueRange<int>(0, 200)));
            if (sync != null) sync.AddConfigEntry(_bodiesKept);
            _hitWounds = config.Bind(Section, "Wounds Where Hit", true, "Wounds open where a weapon struck: every slash or stab that lands on a creature leaves a dark wound there (a slash a cut, a stab or an arrow a hole; only bleeding makes them run), a bleeding enemy's cut opens where the blade landed instead of a random place on its body, and a blow on a dead body opens a wound there with blood. Off: hits leave no wounds of their own, bleeding wounds open at random places, and blows on bodies leave nothing.");
            if (sync != null) sync.AddConfigEntry(_hitWounds);
            // The four look entries are bound first and registered together below, only when sync
            // is given.
            _classStatusLook = config.Bind(LookSection, "Class Status Looks", true, "Fire, spirit and poison on a target wear the class look: burning skin with soot, spirit cracks and wisps, poisoned veins. Off: the game's own effects. A server with the mod decides this for everybody.");
            _showWounds = config.Bind(LookSection, "Wounds", true, "Cuts and holes are drawn on creatures and on dead bodies. Off: none are drawn. A server with the mod decides this for everybody.");
            _keepBlood = config.Bind(LookSection, "Persistent Blood", true, "Blood stays on the ground while the creature or its body is there, until rain or snow washes it away. Off: the game's own blood, which fades in a few seconds. A server with the mod decides this for everybody.");
            _lootGlow = config.Bind(LookSection, "Loot Glow", true, "A dead body that still holds loot sparkles like an item dropped on the ground, until its loot is taken. Off: no sparkle. A server with the mod decides this for everybody.");
            if (sync != null)
            {
                sync.AddConfigEntry(_classStatusLook);
                sync.AddConfigEntry(_showWounds);
                sync.AddConfigEntry(_keepBlood);
                sync.AddConfigEntry(_lootGlow);
            }
            _lodgedWeapons = config.Bind(Section, "Lodged Weapons", true, "A thrown spear that hits a creature stays in it as the real item until it is pulled out (hold Use near it). A spear that misses stands in soft ground or bounces off stone. Off: the base game's behaviour, the spear drops on the ground.");
            if (sync != null) sync.AddConfigEntry(_lodgedWeapons);
            _arrowRules = config.Bind(Section, "Arrow Rules", true, "Players' arrows and bolts can break at a hit and the rest can be taken back: one standing in soft ground is a real item, those in a creature come out with its body's loot. Better Archery's own arrow return is switched off while this is on (its quiver stays). Off: VWC leaves arrows and Better Archery alone.");
            // Both chances are held to narrow ranges around their defaults: 0.24 to 0.36 here,
            // 0.72 to 1.00 for hard surfaces.
            _arrowBreakChance = config.Bind(Section, "Arrow Break Chance", 0.30f, new ConfigDescription("The chance an arrow or bolt breaks when it hits a creature or soft ground.", new AcceptableValueRange<float>(0.24f, 0.36f)));
            _arrowHardBreakChance = config.Bind(Section, "Arrow Break Chance On Hard", 0.90f, new ConfigDescription("The chance an arrow or bolt breaks when it hits stone, metal or any other hard surface. One that does not break bounces off and lies there.", new AcceptableValueRange<float>(0.72f, 1.00f)));
            // No range applies here; whatever text is entered goes to ArrowRules.ParseTable on the
            // next read of ArrowReturnTable.
            _arrowReturnTable = config.Bind(Section, "Arrow Return Table", DefaultReturnTable, "What an arrow gives back, as From>To entries separated by ';' (Better Archery's form is read too). An arrow not listed gives its own kind.");
            _arrowAutoPickup = config.Bind(Section, "Arrow Auto Pickup", true, "A standing arrow is picked up by walking over it. Off: only with Use.");
            // The handler reads the event when the change happens, so listeners added after Bind
            // are still called; with no listener, nothing is raised.
            _arrowRules.SettingChanged += delegate (object sender, EventArgs args) { if (ArrowRulesChanged != null) ArrowRulesChanged(); };
            if (sync != null)
            {
                // Unlike the look section, the arrow entries are registered only after the change
                // handler is attached.
                sync.AddConfigEntry(_arrowRules);
                sync.AddConfigEntry(_arrowBreakChance);
                sync.AddConfigEntry(_arrowHardBreakChance);
                sync.AddConfigEntry(_arrowReturnTable);
                sync.AddConfigEntry(_arrowAutoPickup);
            }
        }
    }
}
