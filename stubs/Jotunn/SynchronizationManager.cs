// Stand-in for the modding library's config synchronization manager: keeps the config files registered with it.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public partial class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ?? (_instance = new SynchronizationManager());

        private readonly List<ConfigFile> _customConfigs = new List<ConfigFile>();

        public IReadOnlyList<ConfigFile> CustomConfigs => _customConfigs;

        public void RegisterCustomConfig(ConfigFile customFile)
        {
            if (customFile != null && !_customConfigs.Contains(customFile)) _customConfigs.Add(customFile);
        }
    }
}
