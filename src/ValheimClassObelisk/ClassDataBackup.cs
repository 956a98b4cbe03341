/*
 * Keeps a JSON copy of one player's class data under the BepInEx config folder, one file per
 * player id. Write refuses to let progress-free data replace a backup that holds progress or
 * cannot be read, then writes through a temporary file. Read returns the file text, or null with a
 * flag for read failures. HasProgress parses the JSON into PlayerClassData to decide whether the
 * text holds anything worth keeping.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// An outside copy of one character's class data, in the BepInEx config folder.
    /// </summary>
    internal static class ClassDataBackup
    {
        private const string FolderName = "ValheimWeaponClasses";

        /// <summary>
        /// Falls back to BepInEx/config beside the game's data folder when Paths.ConfigPath throws
        /// or is empty; player id 42 gives &lt;config&gt;/ValheimWeaponClasses/classes-42.json.
        /// </summary>
        internal static string PathFor(long playerId)
        {
            string configPath;
            try
            {
                configPath = Paths.ConfigPath;
            }
            catch (Exception)
            {
                configPath = Path.Combine(Application.dataPath, "..", "BepInEx", "config");
            }
            if (string.IsNullOrEmpty(configPath))
            {
                configPath = Path.Combine(Application.dataPath, "..", "BepInEx", "config");
            }
            return Path.Combine(configPath, FolderName, "classes-" + playerId + ".json");
        }

        internal static void Write(string path, string text)
        {
            bool incomingHasProgress = HasProgress(text);
            bool backupUnreadable = false;
            // The backup is only read when the incoming text lacks progress. An unreadable backup
            // counts as holding progress, so a file that could not be checked is not overwritten
            // with empty data.
            bool backupHasProgress = !incomingHasProgress && (HasProgress(Read(path, out backupUnreadable)) | backupUnreadable);
            if (!ClassDataRules.MayReplaceBackup(incomingHasProgress, backupHasProgress))
            {
                // Class data with nothing in it must not replace a backup that still holds progress.
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Class data without levels or XP was not written over the backup at " + path);
                return;
            }

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The full text lands in a .tmp file first, so the real file is only touched once the
            // new content is complete.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(temporary, path, null);
                }
                catch (Exception)
                {
                    // If File.Replace throws, the target is overwritten by copy and the temporary
                    // file is removed afterwards.
                    File.Copy(temporary, path, true);
                    File.Delete(temporary);
                }
            }
            else
            {
                File.Move(temporary, path);
            }
        }

        internal static string Read(string path)
        {
            bool unreadable;
            return Read(path, out unreadable);
        }

        /// <summary>
        /// The copy found on disk, if any. A present-but-unreadable file is reported as unreadable rather
        /// than as absent.
        /// </summary>
        internal static string Read(string path, out bool unreadable)
        {
            unreadable = false;
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch (Exception)
            {
                // A read failure returns null like an absent file, but sets the flag so callers
                // can tell the two apart.
                unreadable = true;
            }
            return null;
        }

        /// <summary>
        /// Whether a save carries any class progress, so a never-progressed save cannot overwrite a kept one.
        /// </summary>
        internal static bool HasProgress(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }
            try
            {
                PlayerClassData data = JsonUtility.FromJson<PlayerClassData>(json);
                if (data == null)
                {
                    return false;
                }
                // Any parse failure or null result counts as no progress.
                data.RestoreFromSerialization();
                return data.HasAnyProgress();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
