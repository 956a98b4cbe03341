using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Compat;

/// While VWC's own arrow rules are on, Better Archery's arrow retrieval is switched off
/// for the session; otherwise the player's retrieval setting stands. The config file
/// always keeps the player's setting, never the session override.
internal static class BetterArcheryRetrieval
{
    private const string PluginGuid = "modauthor.mods.betterarchery";
    private const string PluginType = "BetterArchery.BetterArchery";
    private const string RetrievalField = "ConfigRetrievableArrowsEnabled";

    private static ConfigEntry<bool> _entry;
    private static bool _own;      // the player's own setting, whatever the session override says
    private static bool _found;
    private static bool _applying; // VWC's own write of the override: never take it for the player's

    /// Per-thread depth of a running reload of Better Archery's config file: values
    /// read from disk there are not saved back.
    [System.ThreadStatic] private static int _reloadDepth;

    /// <summary>
    /// Both read the live entry, which holds the session override, not the player's setting.
    /// </summary>
    public static bool SwitchedOff => _entry != null && !_entry.Value;
    /// <summary>
    /// This is false when Better Archery is present but its entry could not be read, so arrows stay
    /// with it.
    /// </summary>
    public static bool LetsVwcDecide => !_found || (_entry != null && !_entry.Value);

    public static void Install()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginGuid)) return;
        _found = true;
        try
        {
            var type = AccessTools.TypeByName(PluginType);
            var field = type != null ? AccessTools.Field(type, RetrievalField) : null;
            _entry = field != null && field.IsStatic ? field.GetValue(null) as ConfigEntry<bool> : null;
            if (_entry == null)
            {
                Jotunn.Logger.LogWarning("[BetterArcheryRetrieval] Better Archery is installed but its retrieval setting was not found; VWC leaves arrows to it");
                return;
            }
            // Read before the first Apply, so it is the player's setting as loaded.
            _own = _entry.Value;
            MarksConfig.ArrowRulesChanged += Apply;
            Apply();
        }
        catch (System.Exception e)
        {
            _entry = null;
            Jotunn.Logger.LogWarning("[BetterArcheryRetrieval] could not take Better Archery's arrow retrieval over (VWC leaves arrows to it): " + e.Message);
        }
    }

    private static void Apply()
    {
        if (_entry == null) return;
        try
        {
            // Retrieval comes back only when VWC's arrow rules are off and the player wants it.
            bool wanted = !MarksConfig.ArrowRules && _own;
            if (_entry.Value == wanted) return;
            var file = _entry.ConfigFile;
            bool saveOnSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false; // never write the player's file for a session decision
            // The flag makes the setter patch neither record the override as a preference nor call
            // Apply again.
            try { _applying = true; _entry.Value = wanted; }
            finally { _applying = false; file.SaveOnConfigSet = saveOnSet; }
            Jotunn.Logger.LogInfo(wanted
                ? "[BetterArcheryRetrieval] VWC's arrow rules are off: Better Archery's arrow retrieval is back"
                : "[BetterArcheryRetrieval] Better Archery's arrow retrieval is off for this game: VWC's arrow rules decide (its quiver stays)");
        }
        catch (System.Exception e)
        {
            Jotunn.Logger.LogWarning("[BetterArcheryRetrieval] could not switch Better Archery's arrow retrieval: " + e.Message);
        }
    }

    /// A write that is not VWC's own hand in Apply is a new preference: Apply follows
    /// it from then on. When the entry already held that value, BepInEx would not save
    /// it, so the file is saved here unless a reload is running.
    [HarmonyPatch(typeof(ConfigEntry<bool>), nameof(ConfigEntry<bool>.Value), MethodType.Setter)]
    private static class SettingWrite
    {
        /// <summary>
        /// This setter patch runs for every bool entry, but only Better Archery's entry is handled.
        /// </summary>
        private static void Prefix(ConfigEntry<bool> __instance, bool value, out bool __state)
        {
            __state = false;
            if (__instance != _entry || _applying) return;
            // True when the preference changes but the entry already holds that value through the
            // override. For example, the player had true, the override set false, and the player
            // now sets false. BepInEx skips saving an unchanged value, so Postfix saves.
            __state = _own != value && __instance.Value == value;
            _own = value;
        }

        private static void Postfix(ConfigEntry<bool> __instance, bool __state)
        {
            if (__instance != _entry || _applying) return;
            Apply();
            // Values set by a reload come from the file, so saving them back is skipped. A file
            // set not to save on set is left alone too.
            if (__state && _reloadDepth == 0 && __instance.ConfigFile.SaveOnConfigSet)
            {
                try { __instance.ConfigFile.Save(); }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning("[BetterArcheryRetrieval] could not save the player's retrieval preference: " + e.Message);
                }
            }
        }
    }

    /// Counts running reloads of Better Archery's config file.
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Reload))]
    private static class SettingReload
    {
        private static void Prefix(ConfigFile __instance, out bool __state)
        {
            __state = _entry != null && __instance == _entry.ConfigFile;
            if (__state) _reloadDepth++;
        }

        /// <summary>
        /// A finalizer runs even when Reload throws, so the depth always drops back.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state) _reloadDepth--;
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
    private static class SettingSave
    {
        private static bool Prefix(ConfigEntryBase __instance, ref string __result)
        {
            if (__instance != _entry) return true;
            // The file always gets the player's preference, never the session override.
            __result = _own ? "true" : "false";
            // Returning false skips BepInEx's own serializer for this entry only.
            return false;
        }
    }
}
