// The example host's part for the two other plug-ins the class plug-in looks for (--with-compat): loading
// them as the loader would, the player model's rig their bow driver poses, and the verbs that show them:
// archery [true|false|save], turn DEGREES [FRAMES].
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        /// <summary>The loader adds every plug-in to its manager object; these two come before the class plug-in.</summary>
        private static void LoadCompatPlugins(GameObject manager)
        {
            foreach (BaseUnityPlugin plugin in new BaseUnityPlugin[]
                     { manager.AddComponent<BetterArchery.BetterArchery>(), manager.AddComponent<QuickMod.BowString.BowAnimationsPlugin>() })
            {
                Chainloader.Register(plugin);
                System.Console.WriteLine("[loader] loaded " + plugin.Info.Metadata.Name + " (" + plugin.Info.Metadata.GUID + ")");
            }
        }

        /// <summary>
        /// The bones of the player model's upper body, which the bow driver poses: the arms and the
        /// head on the model's own spine. The head bone's face runs along its -X, tilted up, so it is
        /// turned a quarter about up to face forward.
        /// </summary>
        private static void GivePlayerRig(Player player)
        {
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.localPosition = at;
                return bone;
            }
            Transform chest = player.transform.Find("Visual/Hips/Spine/Spine1/Spine2");
            foreach (string side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", Bone(side + "Shoulder", chest, new Vector3(0.1f * x, 0.1f, 0f)),
                    new Vector3(0.1f * x, 0f, 0f)), new Vector3(0.25f * x, 0f, 0f)), new Vector3(0.25f * x, 0f, 0f));
            }
            Bone("Head", chest, new Vector3(0f, 0.25f, 0f)).localRotation = Quaternion.Euler(0f, 90f, 0f);
        }

        private void AddCompatVerbs()
        {
            _verbs["archery"] = Archery;
            _verbs["turn"] = Turn;
        }

        /// <summary>
        /// The other archery plug-in's arrow retrieval: its live value and the line in its settings
        /// file. With a value, the player sets it first, as in a settings window; with "save", that
        /// window writes the plug-in's settings file.
        /// </summary>
        private static string Archery(string[] args)
        {
            var entry = BetterArchery.BetterArchery.ConfigRetrievableArrowsEnabled;
            if (!Chainloader.PluginInfos.ContainsKey("modauthor.mods.betterarchery") || entry == null) return "Better Archery is not loaded";
            if (args.Length > 0 && args[0] == "save") entry.ConfigFile.Save();
            else if (args.Length > 0) entry.Value = bool.Parse(args[0]);
            string line = File.ReadAllLines(entry.ConfigFile.ConfigFilePath).FirstOrDefault(l => l.StartsWith("Retrievable Arrows ="));
            return "Better Archery's arrow retrieval: live " + entry.Value + "; its file " + Path.GetFileName(entry.ConfigFile.ConfigFilePath) + ": " + line;
        }

        /// <summary>
        /// turn DEGREES [FRAMES]: the player's look turns by DEGREES at once, and the body follows it
        /// in equal steps over FRAMES frames (one by default).
        /// </summary>
        private static string Turn(string[] args)
        {
            Player p = Player.m_localPlayer;
            float degrees = float.Parse(args[0], CultureInfo.InvariantCulture);
            int frames = args.Length > 1 ? int.Parse(args[1]) : 1;
            p.SetLookDir(Quaternion.AngleAxis(degrees, Vector3.up) * p.GetLookDir());
            for (int i = 0; i < frames; i++)
            {
                p.transform.rotation = Quaternion.AngleAxis(degrees / frames, Vector3.up) * p.transform.rotation;
                EngineLoop.Step(FrameSeconds);
            }
            return "turned " + degrees.ToString("0.#", CultureInfo.InvariantCulture) + " degrees over " + frames + " frame(s); body yaw " +
                   p.transform.eulerAngles.y.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
