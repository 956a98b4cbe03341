using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClassObeliskHost;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>One booted host for the whole test run: the plug-in keeps static state and Harmony
    /// patches once per process.</summary>
    public sealed class HostFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "class-obelisk-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly HostSession Session;
        public readonly string BootLog;

        public HostFixture()
        {
            // A 2 x 2 PNG for the obelisk's surface, as the start log asks: top row red, bottom row blue.
            string textures = Path.Combine(Root, "BepInEx", "config", "ValheimWeaponClasses");
            Directory.CreateDirectory(textures);
            File.WriteAllBytes(Path.Combine(textures, "obelisk.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAFUlEQVR4nGM4wcX1H4QZuLhO/AdhAD6cB21GqgXEAAAAAElFTkSuQmCC"));
            Session = new HostSession(Output);
            Session.Boot(Root);
            BootLog = Output.ToString();
        }

        /// <summary>Types the lines into the host, one after another; gives what they printed.</summary>
        public string Do(params string[] lines) => string.Concat(lines.Select(line => HostSession.Run(Session, Output, line)));

        /// <summary>
        /// A fresh character whose only class is at level 50: the player dies and comes back, so nothing of its
        /// last life (status, food, the perks' running state) is left; then the lines are typed.
        /// </summary>
        public string Level50(string cls, params string[] lines)
        {
            Do("kill Host", "respawn");
            PlayerClassManager.SetPlayerDataDirectly(1001, new PlayerClassData());
            Do("class " + cls);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "CO_AwardClassXP", 1001L, cls, XPConfigManager.GetTotalXPForLevel(50));
            return Do(new[] { "tick 1" }.Concat(lines).ToArray());
        }

        /// <summary>Where "spawn" put the creature: its x and z.</summary>
        public static (float x, float z) At(string spawned)
        {
            Match at = Regex.Match(spawned, @"at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            return (float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>A new game process on a run folder, reading the lines as typed input.</summary>
        public static string RunProcess(string root, string options, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(HostSession).Assembly.Location + "\" " + options + " --root \"" + root + "\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
