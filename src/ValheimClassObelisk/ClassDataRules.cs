namespace ValheimClassObelisk
{
    // Pure decision rules for class data sources.
    internal static class ClassDataRules
    {
        internal static ClassDataSource ForLoad(
            bool savedRead, bool savedHasProgress,
            bool memoryHasProgress, bool backupHasProgress)
        {
            // A successful save read with progress wins.
            if (savedRead && savedHasProgress) return ClassDataSource.Saved;
            // Priority: saved with progress, then memory, then backup, then an empty saved read,
            // then None.
            if (memoryHasProgress) return ClassDataSource.Memory;
            if (backupHasProgress) return ClassDataSource.Backup;
            // savedRead with no progress also lands here.
            return savedRead ? ClassDataSource.Saved : ClassDataSource.None;
        }

        /// <summary>
        /// Refuses only to swap a backup that has progress for data without it.
        /// </summary>
        internal static bool MayReplaceBackup(bool newHasProgress, bool backupHasProgress)
        {
            return newHasProgress || !backupHasProgress;
        }
    }
}
