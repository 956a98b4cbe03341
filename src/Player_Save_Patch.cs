using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using System;
using ValheimClassObelisk;

[HarmonyPatch(typeof(Player), "Save")]
public static class Player_Save_Patch
{
    /// <summary>
    /// Appends one string after the vanilla fields; Load reads at most one, so each path writes one
    /// string or none.
    /// </summary>
    private static void Postfix(Player __instance, ZPackage pkg)
    {
        try
        {
            long playerId = __instance.GetPlayerID();

            // Skip if player ID is 0 (not properly initialized)
            if (playerId == 0L)
            {
                // Nothing is written; Load finds no remaining bytes and treats the record as
                // absent.
                return;
            }

            PlayerClassData data = PlayerClassManager.GetPlayerData(__instance);
            if (data != null)
            {
                data.PrepareForSerialization();
                string json = JsonUtility.ToJson(data, false);
                string backupPath = ClassDataBackup.PathFor(playerId);

                // Data without progress is replaced by the backup's class data when the backup holds progress.
                if (!data.HasAnyProgress())
                {
                    string backupJson = ClassDataBackup.Read(backupPath);
                    if (ClassDataBackup.HasProgress(backupJson))
                    {
                        Debug.LogWarning($"[ValheimWeaponClasses] Class data without levels or XP for {__instance.GetPlayerName()}; saved the backup's class data instead");
                        pkg.Write(backupJson);
                        // Returning skips the backup write, so the backup holding progress is not
                        // overwritten by data without it.
                        return;
                    }
                }

                pkg.Write(json);

                // Written alongside the character save so the save record can be repaired on a later load.
                try { ClassDataBackup.Write(backupPath, json); }
                catch (Exception e) { Debug.LogWarning($"[ValheimWeaponClasses] Class data backup failed: {e.Message}"); }
            }
            else
            {
                // An empty string still fills the slot; Load skips empty records.
                pkg.Write("");
                Debug.LogWarning($"[PATCH:SAVE] No class data to save for {__instance.GetPlayerName()}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[PATCH:SAVE] Error saving class data: {ex}");
        }
    }
}
