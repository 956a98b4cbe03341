// Stand-in for the modding library's static logger: prints "[Level: Jotunn] text" to the console.
using BepInEx.Logging;

namespace Jotunn
{
    public static partial class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogFatal(object data) => Source.LogFatal(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogMessage(object data) => Source.LogMessage(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}
