// Stand-in for the engine's Time, Debug and Application: frame clock advanced by EngineLoop, console logging, run flags.
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            time = deltaTime = fixedTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Writes to standard output with a text prefix, while Unity records the message under a
        /// warning log type and adds no such prefix.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static partial class Application
    {
        public static bool isBatchMode { get; set; }
        public static string dataPath { get; set; } = Environment.CurrentDirectory;
    }
}
