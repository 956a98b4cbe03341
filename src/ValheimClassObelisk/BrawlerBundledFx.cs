/*
 * Loads effect prefabs and an outline material from embedded asset bundles the first time each is
 * needed, and plays them for the Brawler class. It plays a short spirit burst at a hit position,
 * and shows Rage on a player as an outline or shell, an aura, a roar and a burst. ShowRage first
 * offers the effect to Fx.FxNet and only builds the visuals locally when Send returns false.
 * Locally it prefers Fx.FxOutline and falls back to a skinned-mesh outline or a bundled shell
 * prefab. Shells tracks the fallback objects so HideRage and Forget can remove them. Each asset is
 * loaded at most once, and its outcome is kept for DebugState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk
{
    // Brawler bundled-asset FX: the IronFist spirit burst (spirit_hit/SpiritBurst) and the
    // rage aura (rage_fx) — RageShell, the ember-corona shell spawned when Rage State is
    // applied and removed when it expires; RageBurst, spawned once over that shell at the
    // moment Rage activates. Both load on first use.
    internal static class BrawlerBundledFx
    {
        private const string SpiritBundleFile = "spirit_hit";
        private const string SpiritPrefabName = "SpiritBurst";
        private const float SpiritLifetime = 1.2f;
        private const float SpiritScale = 2f;
        private const string RageBundleFile = "rage_fx";
        private const string ShellPrefabName = "RageShell";
        private const string BurstPrefabName = "RageBurst";
        /// <summary>
        /// Seconds before each RageBurst instance is destroyed.
        /// </summary>
        private const float BurstLifetime = 0.9f;
        private const float ShellScale = 1.15f;
        /// <summary>
        /// The outline material lives in its own bundle, separate from the rage_fx prefabs.
        /// </summary>
        private const string OutlineBundleFile = "rage_outline";
        private const string OutlineMaterialName = "RageOutlineMat";

        /// <summary>
        /// Loads a single prefab from a bundle on first request. After the first EnsureLoaded,
        /// Prefab stays as found, possibly null, and Status keeps the outcome. A failed load is
        /// never retried.
        /// </summary>
        private class Slot
        {
            private readonly string _file;
            private readonly string _prefabName;
            private readonly string _tag;
            private bool _attempted;

            public Slot(string file, string prefabName, string tag)
            {
                _file = file;
                _prefabName = prefabName;
                _tag = tag;
            }

            public GameObject Prefab { get; private set; }
            public string Status { get; private set; } = "(not tried)";

            public void EnsureLoaded()
            {
                // _attempted is set before loading, so an exception still counts as the single
                // attempt.
                if (_attempted) return;
                _attempted = true;
                try
                {
                    string status;
                    AssetBundle bundle = Fx.EmbeddedBundle.Load(_file, out status);
                    if (bundle == null) { Status = status; return; }
                    Prefab = bundle.LoadAsset<GameObject>(_prefabName);
                    // If the bundle opens but lacks the named prefab, Prefab stays null and Status
                    // reads prefab missing.
                    Status = Prefab != null ? "loaded" : "prefab missing";
                    Jotunn.Logger.LogInfo(_tag + " " + _file + "/" + _prefabName + " " + Status);
                }
                catch (Exception ex)
                {
                    Status = "error: " + ex.Message;
                    Jotunn.Logger.LogWarning(_tag + " " + _file + " failed: " + ex.Message);
                }
            }
        }

        private static readonly Slot Spirit = new Slot(SpiritBundleFile, SpiritPrefabName, "[IronFist]");
        /// <summary>
        /// Rage and RageBurstSlot read the same bundle file for two different prefabs. The tag only
        /// prefixes log lines.
        /// </summary>
        private static readonly Slot Rage = new Slot(RageBundleFile, ShellPrefabName, "[Rage]");
        private static readonly Slot RageBurstSlot = new Slot(RageBundleFile, BurstPrefabName, "[Rage]");

        public static void PlaySpiritHit(Vector3 position)
        {
            Spirit.EnsureLoaded();
            // Does nothing if the prefab failed to load.
            if (Spirit.Prefab == null) return;
            try
            {
                GameObject burst = UnityEngine.Object.Instantiate(Spirit.Prefab, position, Quaternion.identity);
                burst.transform.localScale = new Vector3(SpiritScale, SpiritScale, SpiritScale);
                UnityEngine.Object.Destroy(burst, SpiritLifetime);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[IronFist] spirit burst failed: " + ex.Message);
            }
        }

        // Rage with the class default duration.
        public static void ShowRage(Character character)
        {
            ShowRage(character, 0f);
        }

        // seconds: how long the recorded effect lasts. <= 0 falls back to the class default.
        public static void ShowRage(Character character, float seconds)
        {
            Player player = character as Player;
            if (player == null) return;
            // Writing the test as !(seconds > 0f) also catches NaN, which a plain seconds <= 0f
            // test would let through.
            if (!(seconds > 0f)) seconds = PerkConfig.RAGE_DURATION_v;
            // When the message is sent over the network, its handler shows the effect.
            if (Fx.FxNet.Send(new Fx.FxMsg
            {
                Id = Fx.FxId.Rage,
                Z1 = Fx.FxNet.IdOf(player),
                F1 = seconds
            })) return;

            // This local path runs only when Send returned false.
            try
            {
                // Attach is tried first. When it returns an outline, the runner lives on the
                // outline's own object and the Shells dictionary is not touched.
                Fx.FxOutline outline = Fx.FxOutline.Attach(
                    player, "rage", RageDeep, RageRim, 1.35f, 1.25f, true);
                if (outline != null)
                {
                    RageShellRunner runner = outline.GetComponent<RageShellRunner>();
                    // A new runner gets Owner and an end time. An existing runner, from Rage being
                    // re-applied while active, only has its end time pushed later, never earlier.
                    // For example, seconds 10 at time 100 gives Until 110.3, and re-applying at
                    // 105 moves it to 115.3.
                    if (runner == null)
                    {
                        runner = outline.gameObject.AddComponent<RageShellRunner>();
                        runner.Owner = player;
                        runner.Until = Time.time + seconds + 0.3f;
                    }
                    else
                    {
                        runner.Until = Mathf.Max(runner.Until, Time.time + seconds + 0.3f);
                    }
                    // Brawler identity and offensive threat share Rage's lifetime.
                    Fx.BrawlerFx.RageAura(player, seconds);
                    Fx.BrawlerFx.RageRoar(player);
                    PlayRageBurst(player);
                    return;
                }

                GameObject shell;
                // A destroyed shell compares equal to null, so its stale entry is removed and a
                // skinned outline is built again.
                if (!Shells.TryGetValue(player, out shell) || shell == null)
                {
                    Shells.Remove(player);
                    shell = BuildSkinnedOutline(player);
                    if (shell != null) Shells[player] = shell;
                }
                else
                {
                    shell.SetActive(true);
                }
                // Reached with no entry only when BuildSkinnedOutline returned null. In that case
                // the bundled RageShell prefab is parented to the player at ShellScale instead.
                if (!Shells.ContainsKey(player))
                {
                    Rage.EnsureLoaded();
                    if (Rage.Prefab != null)
                    {
                        shell = UnityEngine.Object.Instantiate(Rage.Prefab,
                            player.transform.position, player.transform.rotation);
                        // Parenting with false keeps local values, and the next lines reset them
                        // so the shell sits exactly on the player's origin.
                        shell.transform.SetParent(player.transform, false);
                        shell.transform.localPosition = Vector3.zero;
                        shell.transform.localRotation = Quaternion.identity;
                        float scale = ShellScale;
                        shell.transform.localScale = new Vector3(scale, scale, scale);
                        shell.AddComponent<RageShellRunner>().Owner = player;
                        Shells[player] = shell;
                    }
                }
                // Sets the end time on whichever shell is now stored, from either fallback. An
                // Until of float.MaxValue is replaced by the new end time instead of winning the
                // Max; any other value is only pushed later.
                GameObject visibleShell;
                if (Shells.TryGetValue(player, out visibleShell) && visibleShell != null)
                {
                    RageShellRunner grace = visibleShell.GetComponent<RageShellRunner>();
                    if (grace != null)
                    {
                        float until = Time.time + seconds + 0.3f;
                        grace.Until = grace.Until == float.MaxValue
                            ? until : Mathf.Max(grace.Until, until);
                    }
                }
                // Both local branches play the burst, including when Rage is re-applied while
                // already shown.
                PlayRageBurst(player);
            }
            catch (Exception ex)
            {
                // A failure anywhere in the local path, including the burst, is logged under this
                // one message, and anything already built is left in place.
                Jotunn.Logger.LogWarning("[Rage] outline failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies each enabled, active skinned mesh of the player into a child renderer that shares
        /// the source's mesh, bones and root bone, so the copy deforms with the same skeleton.
        /// Every submesh slot gets the outline material, and shadows are off. Returns null when the
        /// material is missing, or when no renderer qualifies, in which case the empty root is
        /// destroyed.
        /// </summary>
        private static GameObject BuildSkinnedOutline(Player player)
        {
            Material outlineMaterial = OutlineMaterial();
            if (outlineMaterial == null) return null;

            GameObject root = new GameObject("RageOutlineRoot");
            root.transform.SetParent(player.transform, false);
            int mirrors = 0;
            foreach (SkinnedMeshRenderer source in
                player.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (source == null || source.sharedMesh == null ||
                    !source.enabled || !source.gameObject.activeInHierarchy)
                    continue;

                GameObject child = new GameObject("RageOutline");
                child.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer outline = child.AddComponent<SkinnedMeshRenderer>();
                outline.sharedMesh = source.sharedMesh;
                outline.bones = source.bones;
                outline.rootBone = source.rootBone;
                Material[] materials = new Material[source.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++) materials[i] = outlineMaterial;
                outline.sharedMaterials = materials;
                outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outline.receiveShadows = false;
                Bounds sourceBounds = source.localBounds;
                // Only the inverted hull sticks out past the source vertices (by Push plus
                // skinning slack); expand enough for distance culling to keep it whole.
                sourceBounds.Expand(0.0008f);
                // Bounds.Expand grows the total size, so each face moves out by 0.0004, the same
                // amount as OutlinePush.
                outline.localBounds = sourceBounds;
                // Keep updating off screen when there is no root bone, or when the source does.
                outline.updateWhenOffscreen = source.rootBone == null || source.updateWhenOffscreen;
                mirrors++;
            }
            if (mirrors == 0)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            root.AddComponent<RageShellRunner>().Owner = player;
            // Only the first three builds are logged; the counter keeps growing after that.
            if (_outlineLogged++ < 3)
                Jotunn.Logger.LogInfo("[Rage] skinned outline on " + mirrors + " renderer(s)");
            return root;
        }

        /// <summary>
        /// Holds the result of the single load attempt. OutlineStatus keeps the outcome text that
        /// DebugState reports.
        /// </summary>
        private static Material _outlineMaterial;
        private static bool _outlineAttempted;
        private static int _outlineLogged;
        private static string OutlineStatus = "(not tried)";

        // Hull push written to the outline material's _Push property.
        private const float OutlinePush = 0.0004f;

        /// <summary>
        /// After the first call this returns the cached material, possibly null, without loading
        /// again. If the named material is absent, the first material in the bundle is used
        /// instead. OutlinePush is written only if the shader has a _Push property.
        /// </summary>
        internal static Material OutlineMaterial()
        {
            if (_outlineAttempted) return _outlineMaterial;
            // Set before loading, so a thrown error is not retried on later calls.
            _outlineAttempted = true;
            try
            {
                string status;
                AssetBundle bundle = Fx.EmbeddedBundle.Load(OutlineBundleFile, out status);
                if (bundle == null) { OutlineStatus = status; return null; }
                _outlineMaterial = bundle.LoadAsset<Material>(OutlineMaterialName);
                if (_outlineMaterial == null)
                {
                    Material[] all = bundle.LoadAllAssets<Material>();
                    _outlineMaterial = all.Length > 0 ? all[0] : null;
                }
                if (_outlineMaterial != null && _outlineMaterial.HasProperty("_Push"))
                    _outlineMaterial.SetFloat("_Push", OutlinePush);
                OutlineStatus = _outlineMaterial != null
                    ? "loaded " + _outlineMaterial.name : "material missing";
                Jotunn.Logger.LogInfo("[Rage] rage_outline " + OutlineStatus);
            }
            catch (Exception ex)
            {
                OutlineStatus = "error: " + ex.Message;
                Jotunn.Logger.LogWarning("[Rage] rage_outline failed: " + ex.Message);
            }
            return _outlineMaterial;
        }

        // Colours for the Rage outline: a dark ember core and an orange rim.
        private static readonly Color RageDeep = new Color(0.85f, 0.02f, 0f);
        private static readonly Color RageRim = new Color(1f, 0.22f, 0.04f);

        // Discard per-player outline state. For an avatar that is already destroyed only the
        // dictionary entry is dropped.
        public static void Forget(Player player)
        {
            // ReferenceEquals tests for a true null, while Unity's == on the next line also treats
            // a destroyed Player as null. A live player goes through HideRage; a destroyed one
            // only loses its Shells entry.
            if (ReferenceEquals(player, null)) return;
            if (player != null) { HideRage(player); return; }
            Shells.Remove(player);
        }

        /// <summary>
        /// Removes every way Rage may be shown: the FxOutline layer and FxAttachment named rage,
        /// then any shell stored by the fallback paths.
        /// </summary>
        public static void HideRage(Character character)
        {
            Player player = character as Player;
            if (player == null) return;
            Fx.FxOutline.Remove(player, "rage");
            Fx.FxAttachment.Stop(player, "rage");
            GameObject shell;
            if (Shells.TryGetValue(player, out shell))
            {
                // An entry whose object is already destroyed is still removed from the dictionary.
                if (shell != null) UnityEngine.Object.Destroy(shell);
                Shells.Remove(player);
            }
        }

        // Burst played once at the moment Rage State activates, over the existing shell.
        public static void PlayRageBurst(Character character)
        {
            if (character == null) return;
            RageBurstSlot.EnsureLoaded();
            if (RageBurstSlot.Prefab == null) return;
            try
            {
                // The burst is placed one unit above the character's origin.
                Vector3 position = character.transform.position + Vector3.up * 1f;
                UnityEngine.Object.Destroy(
                    UnityEngine.Object.Instantiate(RageBurstSlot.Prefab, position, Quaternion.identity),
                    BurstLifetime);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[Rage] ember burst failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Keyed by Player reference. Only the fallback paths in ShowRage add entries; HideRage and
        /// Forget remove them.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> Shells = new Dictionary<Player, GameObject>();

        // Loads every bundle and reports each one's state.
        public static string DebugState()
        {
            // Forcing every load here uses up each asset's single attempt, so a load that fails
            // now is not retried later during play.
            Spirit.EnsureLoaded();
            Rage.EnsureLoaded();
            RageBurstSlot.EnsureLoaded();
            OutlineMaterial();
            return "spirit=" + Spirit.Status +
                   " shell=" + Rage.Status +
                   " burst=" + RageBurstSlot.Status +
                   " outline=" + OutlineStatus +
                   " liveShells=" + Shells.Count +
                   " | " + Fx.FxOutline.DebugState(Player.m_localPlayer);
        }
    }
}
