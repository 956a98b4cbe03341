/*
 * Player.Load postfix that reads a JSON class record from the bytes left in the package, then lets
 * ClassDataRules.ForLoad choose among that record, the backup file, progress already in memory, or
 * nothing. The backup file is only read when neither the record nor memory holds progress. When a
 * record or backup is chosen, it has unknown class names pruned and any XP-curve migration run,
 * and is then stored and its active classes broadcast. The memory case only re-broadcasts the held
 * active classes. Every failure is logged and swallowed.
 */
using HarmonyLib;
using UnityEngine;
using System;
using ValheimClassObelisk;

[HarmonyPatch(typeof(Player), "Load")]
public static class Player_Load_Patch
{
    private static void Postfix(Player __instance, ZPackage pkg)
    {
        try
        {
            long playerId = __instance.GetPlayerID();
            // A player ID of 0 ends the patch before the package is read, so nothing is loaded,
            // stored or broadcast.
            if (playerId == 0L) return;

            PlayerClassData? loaded = null;
            // A package with no bytes left after the game's own fields carries no class record, so
            // nothing is read and loaded stays null.
            if (pkg.GetPos() < pkg.Size())
            {
                string json = pkg.ReadString();
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        loaded = JsonUtility.FromJson<PlayerClassData>(json);
                        loaded?.RestoreFromSerialization();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[PATCH:LOAD] Error loading class data: {e}");
                        // A record that fails to parse is treated like a missing one, leaving the
                        // choice to the backup or to memory.
                        loaded = null;
                    }
                }
            }

            // Never let a save record without progress clear class data this side already has.
            bool savedOnServer = loaded != null && loaded.HasAnyProgress();
            bool alreadyHere = PlayerClassManager.HasProgressFor(playerId);

            // When neither the save record nor memory holds progress, the backup file is probed.
            string backupPath = ClassDataBackup.PathFor(playerId);
            PlayerClassData? backup = null;
            // Skipping the file read whenever either side has progress means a stale backup can
            // never be picked over real progress.
            if (!savedOnServer && !alreadyHere)
            {
                string backupJson = ClassDataBackup.Read(backupPath);
                if (!string.IsNullOrEmpty(backupJson))
                {
                    try
                    {
                        backup = JsonUtility.FromJson<PlayerClassData>(backupJson);
                        backup?.RestoreFromSerialization();
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[ValheimWeaponClasses] Class data backup unreadable: {e.Message}");
                        backup = null;
                    }
                }
            }

            // The four flags are all ForLoad sees; a loaded record without levels or XP counts as
            // present but not saved, so the rule can still prefer memory or the backup.
            var source = ClassDataRules.ForLoad(
                loaded != null, savedOnServer, alreadyHere, backup != null && backup.HasAnyProgress());

            // Any source other than Backup, Memory or None leaves the switch and applies loaded as
            // read from the package.
            switch (source)
            {
                case ClassDataSource.Backup:
                    loaded = backup;
                    Debug.LogWarning($"[ValheimWeaponClasses] Save carried no class data; restored it from the backup at {backupPath}");
                    break;
                case ClassDataSource.Memory:
                    // Keep what is already loaded.
                    if (loaded != null)
                        Debug.LogWarning($"[ValheimWeaponClasses] Save carried class data without levels or XP; kept the class progress already loaded for {__instance.GetPlayerName()}");
                    // Re-announce what this side already holds.
                    var held = PlayerClassManager.GetPlayerData(__instance);
                    if (held != null)
                        PlayerClassManager.BroadcastMyActiveClasses(__instance.GetPlayerID(), held.activeClasses);
                    return;
                case ClassDataSource.None:
                    return;
            }

            // Drop entries whose class name is not a known class name.
            int dropped = loaded!.PruneUnknownClassNames();
            if (dropped > 0)
                Debug.LogWarning($"[ValheimWeaponClasses] Dropped or renamed {dropped} class entr(ies) whose name is not a known class name (an experimental build wrote \"SwordMaster\" where the real name is \"Sword Master\").");

            var data = loaded!;

            // Migrate data saved before the XP curve changed.
            PlayerClassManager.MigrateXPCurveIfNeeded(data, __instance.GetPlayerName());

            // Apply directly
            long id = __instance.GetPlayerID();
            PlayerClassManager.SetPlayerDataDirectly(id, data);

            // Announce the loaded classes.
            PlayerClassManager.BroadcastMyActiveClasses(id, data.activeClasses);
        }
        catch (Exception ex)
        {
            // Catching everything keeps a class-data failure from breaking the game's own
            // Player.Load.
            Debug.LogError($"[PATCH:LOAD] Error loading class data: {ex}");
        }
    }
}
