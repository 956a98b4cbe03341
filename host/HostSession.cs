// The example host's session: boots the game world and the plug-in as the loader and the game
// would, then carries out one action a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        public const float FrameSeconds = 0.02f;

        private readonly TextWriter _out;
        private readonly Dictionary<string, Func<string[], string>> _verbs;

        // The routed RPCs the plug-in registers.
        private static readonly string[] RpcNames =
        {
            "CO_SetActiveClasses", "CO_AwardClassXP", "CO_SyncPerkConfig", "CO_RequestPerkConfig", "CO_SetStarRanks",
            "CO_ObeliskClassCounts", "VWC_ClassFx", "VWC_BodyLoot", "VWC_ArrowIn", "VWC_Lodge", "VWC_LodgeOk",
            "VWC_LodgedGiven", "VWC_LodgedTake", "VWC_ClassKillCredit"
        };

        public ClassObeliskMod Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }

        public HostSession(TextWriter output)
        {
            _out = output;
            _verbs = new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["tick"] = Tick,
                ["status"] = Status,
                ["scene"] = Scene,
            };
            AddObeliskVerbs();
            AddCommandVerbs();
            AddProgressionVerbs();
            AddEffectsVerbs();
            AddUpkeepVerbs();
            AddPerksVerbs();
            AddMarksVerbs();
            AddWoundsVerbs();
        }

        partial void AddObeliskVerbs();
        partial void AddCommandVerbs();
        partial void AddProgressionVerbs();
        partial void AddEffectsVerbs();
        partial void AddUpkeepVerbs();
        partial void AddPerksVerbs();
        partial void AddMarksVerbs();
        partial void AddWoundsVerbs();

        /// <summary>What <c>scene</c> adds after a component's name, by the component's type name.</summary>
        private static readonly Dictionary<string, Func<Component, string>> SceneDetails = new Dictionary<string, Func<Component, string>>();

        /// <summary>Runs <paramref name="action"/> with the console going to this session's output.</summary>
        private void Capture(Action action)
        {
            TextWriter before = System.Console.Out;
            System.Console.SetOut(_out);
            try { action(); }
            finally { System.Console.SetOut(before); }
        }

        /// <summary>With <paramref name="withCompat"/>, the two other plug-ins the class plug-in looks for load beside it; with
        /// <paramref name="server"/>, this game is a client of a server peer of that name.</summary>
        public void Boot(string root, bool withCompat = false, string server = null)
        {
            Capture(() =>
            {
                Paths.SetRoot(Path.GetFullPath(root));
                // The loader adds the plug-in before the game has a world: Awake runs now.
                var manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
                if (withCompat) LoadCompatPlugins(manager);
                Plugin = manager.AddComponent<ClassObeliskMod>();
                Chainloader.Register(Plugin);

                // The game's start: item database and scene prefabs, then the modding library's
                // "vanilla prefabs available" event.
                GameWorld.CreateDatabases();
                PrefabManager.RaiseVanillaPrefabsAvailable();

                // A world in single-player: this machine is the server; or a client of the server peer.
                GameWorld.StartServer(server == null);
                if (server != null) ZNet.instance.AddPeer(_peers[server] = new ZNetPeer { m_uid = 90000, m_playerName = server, m_server = true });
                EngineLoop.Step(FrameSeconds);
                LocalPlayer = GameWorld.SpawnLocalPlayer("Host");
                if (withCompat) GivePlayerRig(LocalPlayer);
                EngineLoop.Step(FrameSeconds);
            });
        }

        /// <summary>Carries out one line; false once the session should end.</summary>
        public bool Do(string line)
        {
            string[] words = (line ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            if (words[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) return false;
            Capture(() =>
            {
                Func<string[], string> verb;
                string answer;
                try
                {
                    answer = _verbs.TryGetValue(words[0], out verb)
                        ? verb(words.Skip(1).ToArray())
                        : "unknown verb: " + words[0] + " (verbs: " + string.Join(", ", _verbs.Keys) + ", quit)";
                }
                catch (Exception e)
                {
                    answer = "error: " + e;
                }
                if (!string.IsNullOrEmpty(answer)) System.Console.WriteLine(answer);
            });
            return true;
        }

        /// <summary>For tests: carries out one line and returns what it printed.</summary>
        public static string Run(HostSession session, StringWriter output, string line)
        {
            int start = output.GetStringBuilder().Length;
            session.Do(line);
            return output.GetStringBuilder().ToString(start, output.GetStringBuilder().Length - start);
        }

        private string Tick(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 1;
            for (int i = 0; i < frames; i++)
            {
                // The game's player controller hands the player its input every frame (no key pressed, crouch held as set).
                Player.m_localPlayer?.SetControls(Vector3.zero, false, false, false, false, false, false, false, Player.m_localPlayer.IsCrouching(), false, false);
                EngineLoop.Step(FrameSeconds);
            }
            return "ticked " + frames + " frame(s); time " + Time.time.ToString("0.00") + " s";
        }

        private string Status(string[] args)
        {
            var sb = new StringBuilder();
            Player p = Player.m_localPlayer;
            if (p == null) sb.AppendLine("no local player");
            else
            {
                sb.AppendLine("player " + p.GetPlayerName() + " id " + p.GetPlayerID() + " health " +
                              p.GetHealth().ToString("0.#") + "/" + p.GetMaxHealth().ToString("0.#") +
                              " at " + p.transform.position);
                PlayerClassData data = PlayerClassManager.GetPlayerData(p);
                if (data != null)
                {
                    foreach (string cls in data.activeClasses)
                        sb.AppendLine("  active class " + cls + " level " + data.GetClassLevel(cls) + " xp " + data.GetClassXP(cls).ToString("0.#"));
                    if (data.activeClasses.Count == 0) sb.AppendLine("  no active class");
                }
            }
            var patched = Harmony.GetAllPatchedMethods().ToList();
            int mine = patched.Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ClassObeliskMod.PluginGUID));
            sb.AppendLine("patched methods: " + mine);
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg").OrderBy(f => f))
                sb.AppendLine("settings file: " + Path.GetFileName(file));
            if (ZRoutedRpc.instance != null)
                sb.AppendLine("rpcs: " + string.Join(", ", RpcNames.Where(ZRoutedRpc.instance.IsRegistered)));
            return sb.ToString().TrimEnd();
        }

        private string Scene(string[] args)
        {
            string filter = args.Length > 0 ? string.Join(" ", args) : null;
            var sb = new StringBuilder();
            foreach (GameObject root in EngineLoop.Roots())
                Describe(root.transform, 0, filter, sb);
            return sb.Length == 0 ? "nothing matches" : sb.ToString().TrimEnd();
        }

        private static void Describe(Transform t, int depth, string filter, StringBuilder sb)
        {
            bool show = filter == null || t.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            if (show)
            {
                string components = string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name +
                    (SceneDetails.TryGetValue(c.GetType().Name, out Func<Component, string> detail) ? " " + detail(c) : "")));
                sb.AppendLine(new string(' ', depth * 2) + t.name + " @" + t.position + (t.gameObject.activeSelf ? "" : " (inactive)") +
                              (components.Length > 0 ? " [" + components + "]" : ""));
            }
            // Below a match, the whole subtree is shown.
            for (int i = 0; i < t.childCount; i++)
                Describe(t.GetChild(i), show ? depth + 1 : depth, show ? null : filter, sb);
        }
    }
}
