using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ServerSync;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Compat;
using ValheimClassObelisk.Marks;
using Logger = Jotunn.Logger;

/// <summary>
/// The plug-in's entry point: binds the settings, applies the patches and adds the Class Obelisk
/// build piece.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class ClassObeliskMod : BaseUnityPlugin
{
    // The stars file is "<guid>.stars.cfg" (ClassStarManager.ConfigFileName).
    public const string PluginGUID = "ixtavio.valheimweaponclasses_continued";
    public const string PluginName = "ValheimWeaponClasses";
    public const string PluginVersion = "1.0.0";

    internal const string ObeliskPrefabName = "ClassObelisk";
    private const string ObeliskBasePrefab = "stone_wall_2x1";

    public static ConfigEntry<int> MaxActiveClasses;
    public static ConfigEntry<string> CreatureXPTable;

    // Read by reflection under this name (ClassStarManager.SyncWithServer).
    private static ConfigSync ClassSync;

    private Harmony _harmony;

    private void Awake()
    {
        ClassSync = new ConfigSync(PluginGUID)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = PluginVersion
        };

        // The raw file text is read before binding, because binding clamps what it reads.
        var raw = ResetRange.Snapshot(Config);
        PerkConfig.Initialize(Config, ClassSync);
        MarksConfig.Bind(Config, ClassSync);
        MaxActiveClasses = Config.Bind("00 - General", "Max Active Classes", 2,
            new ConfigDescription("How many classes a player can have active at once, once the second class is unlocked.",
                new AcceptableValueRange<int>(1, 10)));
        ClassSync.AddConfigEntry(MaxActiveClasses);
        CreatureXPTable = Config.Bind("00 - General", "Creature XP Table", "",
            "Kill XP of creature prefabs, as Prefab:XP entries separated by commas. A creature not listed gives XP from its health.");
        ClassSync.AddConfigEntry(CreatureXPTable);
        ResetRange.ResetOutOfRange(Config, raw);

        ClassStarManager.Initialize();

        _harmony = new Harmony(PluginGUID);
        _harmony.PatchAll();
        WindstrideHeadLatch.Install(_harmony);

        LimpBody.Init();
        DebugCommands.Register();
        PrefabManager.OnVanillaPrefabsAvailable += AddObeliskPiece;
        Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    private void Start()
    {
        // The other plug-ins have all loaded by the first frame.
        BetterArcheryRetrieval.Install();
    }

    private void AddObeliskPiece()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddObeliskPiece;
        // A stone piece is the base: ClassObeliskVisuals captures its material, then hides its look.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ObeliskPrefabName, ObeliskBasePrefab)
            ?? PrefabManager.Instance.CreateEmptyPrefab(ObeliskPrefabName);
        var config = new PieceConfig
        {
            Name = "Class Obelisk",
            PieceTable = "Hammer",
            Category = "Misc"
        };
        config.AddRequirement(new RequirementConfig("Wood", 5, 0, true));
        config.AddRequirement(new RequirementConfig("Stone", 5, 0, true));
        var piece = new CustomPiece(prefab, false, config);
        PieceManager.Instance.AddPiece(piece);
        prefab.AddComponent<ClassObeliskInteract>();
        ClassObeliskVisuals.Apply(prefab);
    }
}
