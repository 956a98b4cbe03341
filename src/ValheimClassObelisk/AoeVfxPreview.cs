/*
 * Debug helpers that preview area-effect visual prefabs for the local player. Start scans the
 * scene's prefab list for effect names that match keywords, while the Play variants take one
 * prefab by name. Each of them checks for a local player and a usable prefab before it creates a
 * runner object that survives scene loads and receives the parameters. Every method returns a
 * short status or result string, and successful calls of every method except List also write it to
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimClassObelisk
{
    internal static class AoeVfxPreview
    {
        /// <summary>
        /// Spacing is logged as seconds between the candidates shown; both values go to the runner
        /// unchanged.
        /// </summary>
        private const float Spacing = 2f;
        private const float Distance = 4f;
        /// <summary>
        /// Lowercase stems matched as substrings of the lowercased prefab name, so a stem like
        /// "explos" matches any name containing it.
        /// </summary>
        private static readonly string[] Keywords = { "slam", "stomp", "nova", "shock", "quake", "ground", "lightning", "thunder", "explos", "meteor", "impact" };
        /// <summary>
        /// Cap on kept names, reached in prefab-list order before any sorting.
        /// </summary>
        private const int MaxCandidates = 18;

        public static string Start()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "no player";

            var candidates = FindCandidates();
            if (candidates.Count == 0)
                return "no candidate prefabs matched the keywords";

            // Created only after both checks pass, so an early return leaves no runner behind.
            var runner = new GameObject("AoeVfxPreviewRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<AoeVfxPreviewRunner>().Begin(player, candidates, Spacing, Distance);
            Jotunn.Logger.LogInfo("[AoePreview] showing " + candidates.Count + " candidates, " + Spacing + "s apart: " + string.Join(", ", candidates));
            return string.Join(" | ", candidates);
        }

        public static string Play(string prefabName, int times, float spacing)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "no player";
            // A wrong or unregistered name returns a message before anything is created or logged.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) == null)
                return "missing prefab: " + prefabName;
            // Clamps to 1..20 repeats at least 0.1 s apart: times 50 becomes 20, spacing 0 becomes
            // 0.1.
            times = Math.Max(1, Math.Min(20, times));
            spacing = Math.Max(0.1f, spacing);

            var runner = new GameObject("AoeVfxPreviewRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<AoeVfxPreviewRunner>().BeginSingle(player, prefabName, times, spacing);
            Jotunn.Logger.LogInfo("[AoePreview] replay " + prefabName + " x" + times + " every " + spacing + "s");
            return prefabName + " x" + times + " every " + spacing + "s";
        }

        /// <summary>
        /// Unlike Play, times and spacing are forwarded as given; lifeCap defaults to 0 and is
        /// passed on unchanged.
        /// </summary>
        public static string PlayScaledNoWindup(string prefabName, float scale, int times, float spacing, float lifeCap = 0f)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) == null) return "missing prefab: " + prefabName;
            var runner = new GameObject("AoeVfxPreviewRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<AoeVfxPreviewRunner>().BeginNoWindup(player, prefabName, times, spacing, scale, lifeCap);
            Jotunn.Logger.LogInfo("[AoePreview] " + prefabName + " nowindup x" + times + " scale=" + scale.ToString("0.00"));
            return prefabName + " nowindup x" + times + " scale=" + scale.ToString("0.00");
        }

        public static string PlayLifted(string prefabName, float scale, int times, float spacing, float lifeCap, float yLift)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) == null) return "missing prefab: " + prefabName;
            var runner = new GameObject("AoeVfxPreviewRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<AoeVfxPreviewRunner>().BeginLifted(player, prefabName, times, spacing, scale, lifeCap, yLift);
            Jotunn.Logger.LogInfo("[AoePreview] " + prefabName + " lifted y=" + yLift.ToString("0.00") + " scale=" + scale.ToString("0.00"));
            return prefabName + " y=" + yLift.ToString("0.00") + " scale=" + scale.ToString("0.00") + " x" + times;
        }

        public static string Inspect(string prefabName)
        {
            // Needs no player; a missing scene and an unknown name give the same missing-prefab
            // message.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return "missing prefab: " + prefabName;
            var sb = new System.Text.StringBuilder();
            sb.Append("root:").Append(prefab.name).Append(" active=").Append(prefab.activeSelf).Append(" | ");
            // Includes the root itself and inactive children; every entry is followed by " / ", so
            // the result ends with that separator.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                sb.Append(t.name);
                var ps = t.GetComponent<ParticleSystem>();
                // Only the constant field of startDelay and startSize is read, and a Light is
                // tagged only when that transform has no ParticleSystem.
                if (ps != null) sb.Append("[ps dur=" + ps.main.duration.ToString("0.00") + " delay=" + ps.main.startDelay.constant.ToString("0.00") + " loop=" + ps.main.loop + " size=" + ps.main.startSize.constant.ToString("0.00") + "]");
                else if (t.GetComponent<Light>() != null) sb.Append("[light]");
                sb.Append(" / ");
            }
            Jotunn.Logger.LogInfo("[AoePreview] inspect " + prefabName + ": " + sb.ToString());
            return sb.ToString();
        }

        public static string PlayScaled(string prefabName, float scale, int times, float spacing)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "no player";
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) == null)
                return "missing prefab: " + prefabName;
            // Same clamping as Play; scale is forwarded without limits.
            times = Math.Max(1, Math.Min(20, times));
            spacing = Math.Max(0.1f, spacing);
            var runner = new GameObject("AoeVfxPreviewRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<AoeVfxPreviewRunner>().BeginScaled(player, prefabName, times, spacing, scale);
            Jotunn.Logger.LogInfo("[AoePreview] " + prefabName + " x" + times + " scale=" + scale.ToString("0.00"));
            return prefabName + " x" + times + " scale=" + scale.ToString("0.00");
        }

        public static string List()
        {
            var c = FindCandidates();
            // An empty scan, including one that failed, reads as "none".
            return c.Count > 0 ? string.Join(" | ", c.ToArray()) : "none";
        }

        private static List<string> FindCandidates()
        {
            var found = new List<string>();
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null)
                    return found;

                IEnumerable<GameObject> prefabs = null;
                // A failure reading the prefab list is swallowed here and handled like an empty
                // list.
                try { prefabs = scene.m_prefabs; } catch (Exception) { }
                if (prefabs == null)
                    return found;

                foreach (var prefab in prefabs)
                {
                    if (prefab == null) continue;
                    var name = prefab.name ?? "";
                    if (name.Length == 0) continue;
                    // Example: "fx_Lightning_Hit" passes this prefix test regardless of case,
                    // matches the "lightning" stem and contains no excluded word; "fx_meteor_loop"
                    // would be dropped by "loop".
                    if (!name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)) continue;
                    var lower = name.ToLowerInvariant();
                    if (!Keywords.Any(k => lower.Contains(k))) continue;
                    if (lower.Contains("projectile") || lower.Contains("loop") || lower.Contains("_lp")) continue;
                    // A name that appears twice in the prefab list is kept once.
                    if (!found.Contains(name))
                        found.Add(name);
                    // Because the scan stops here, the kept names are the first 18 in list order,
                    // not the first alphabetically.
                    if (found.Count >= MaxCandidates)
                        break;
                }
                // Sorting only happens when the scan completes; an exception mid-scan returns the
                // partial list unsorted.
                found.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[AoePreview] scan failed: " + ex.Message);
            }
            return found;
        }
    }
}
