// Stand-in for the loader's log source: prints "[Level: Source] text" to the console.
using System;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // This stub writes straight to the console. BepInEx instead raises a log event for its
            // registered listeners.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
