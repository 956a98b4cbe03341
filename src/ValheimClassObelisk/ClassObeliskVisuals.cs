/*
 * Rebuilds the look and setup of the Class Obelisk piece prefab in two phases. Apply runs as soon
 * as the prefab exists: it captures a base material, disables the vanilla renderers, builds the
 * modelled mesh from an embedded OBJ (or six primitives), then fits the collider, sets build-menu
 * text, adds fissure lights and an icon, and queues the root. Tick is called repeatedly and works
 * through each queued entry in a fixed order: recipe, stone look, trophy step, then sparks,
 * because those steps need ObjectDB and ZNetScene. Once an entry is done, Tick destroys obelisks
 * spawned from the unfinished prefab so the scene recreates them. OnWorldScene queues the last
 * prefab given to Apply again, so the recipe and stone look are set against a newly loaded scene.
 * The static Queue, _prefab and several log-once flags are the state these calls share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Modelled look for the Class Obelisk build piece: the vanilla visuals are switched off and
    /// replaced by the modelled mesh (or plain primitives), then the collider, text, lights, icon,
    /// recipe, stone surface and fissure sparkles are applied.
    /// </summary>
    internal static class ClassObeliskVisuals
    {
        /// <summary>
        /// Subfolder of the BepInEx config folder where a player texture is looked for;
        /// LoadCustomMaterial creates it the first time no texture is found.
        /// </summary>
        private const string TextureFolderName = "ValheimWeaponClasses";
        /// <summary>
        /// Checked in this order and the first existing file wins, so obelisk.png takes precedence
        /// over obelisk.rgba when both are present.
        /// </summary>
        private static readonly string[] TextureFileNames = { "obelisk.png", "obelisk.rgba" };
        /// <summary>
        /// Keeps the no-texture message and the folder creation to once per process, however many
        /// times Apply runs.
        /// </summary>
        private static bool _loggedMissingTexture;

        /// <summary>
        /// Roots waiting for the world-dependent steps; filled by Apply and OnWorldScene and
        /// drained by Tick.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();
        /// <summary>
        /// Name of the child holding the modelled mesh; HideStrayRenderers, EnsureGlowLight and
        /// FitCollider look it up by this name and fall back or return early when it is absent, as
        /// after BuildStonework.
        /// </summary>
        private const string ModelName = "ObeliskModel";
        /// <summary>
        /// Uniform local scale of the model holder, so every model-space coordinate, such as the
        /// 0.8 to 3.2 fissure band in EnsureGlowLight, shrinks by this factor in the world.
        /// </summary>
        private const float ModelScale = 0.72f;

        /// <summary>
        /// Slow the retries down after this many tries.
        /// </summary>
        private const int WarnAfterTries = 900;
        /// <summary>
        /// Past WarnAfterTries, an entry is only processed on every 30th try while ZNetScene is
        /// still missing.
        /// </summary>
        private const int SlowRetryFrames = 30;

        /// <summary>
        /// Manifest resource name of the OBJ text that TryBuildFromObj parses.
        /// </summary>
        private const string ObjResource = "ValheimClassObelisk.Resources.class_obelisk.obj";
        /// <summary>
        /// Icon resources tried by LoadEmbeddedIcon, this one first and the sword variant second;
        /// each holds PNG bytes or the raw RGBA layout that TryDecode reads.
        /// </summary>
        private const string EmbeddedIconResource = "ValheimClassObelisk.Resources.Icons.obelisk_icon.rgba";
        private const string EmbeddedIconSwordResource = "ValheimClassObelisk.Resources.Icons.obelisk_icon_sword.rgba";
        /// <summary>
        /// Set after the first renderer listing in HideStrayRenderers, so that dump is logged once
        /// per process.
        /// </summary>
        private static bool _loggedRenderers;

        private const string TrophyNodeName = "ObeliskTrophy";

        private const float TrophyWidthFactor = 1.18f;
        private const float TrophyPitch = -90f;
        private const float TrophyYaw = 0f;
        private const float TrophyRoll = 0f;
        private const float TrophyOutward = 0.07f;
        private const float TrophyHeadLift = 0.179f;
        private const float WeaponLength = 1.425f;

        // Sparkle effect placed on the lit fissures.
        private const string SparklePrefab = "fx_ItemSparkles";
        /// <summary>
        /// Upper limit on the sparkle emitters EnsureCrackSparks places on one obelisk.
        /// </summary>
        private const int MaxCrackSparks = 6;

        private const float WeaponGlowForward = 0.12f;
        // Particle source for the fissure glow.
        private const string GlowSourcePrefab = "piece_FairylightGarland";
        private const float WeaponGlowScale = 0.25f;
        /// <summary>
        /// Makes DumpEffectPrefabs run only on the first failure to find any spark source.
        /// </summary>
        private static bool _loggedSparksMissing;

        private const string TrophyBundleFile = "c4210710";
        private const string TrophyAssetRoot = "Assets/GameElements/Items/trophies/";
        private static bool _loggedTrophy;
        private static bool _loggedMountFallback;

        private static readonly string[] TrophyPrefabNames = { "TrophyEikthyr", "TrophyDeer" };
        /// <summary>
        /// Exact runtime type names, compared ordinally and without namespace, that
        /// StripTrophyBehaviours destroys on a trophy copy in addition to every collider and
        /// rigidbody.
        /// </summary>
        private static readonly string[] TrophyStripTypes =
        {
            "ItemDrop", "ZNetView", "ZSyncTransform", "Trophy", "Destructible", "CharacterDrop", "Piece",
            "WearNTear", "Shelter", "Floating", "ItemStand", "Animator", "AudioSource", "LODGroup",
            "ParticleSystem", "ParticleSystemRenderer", "TrailRenderer", "LineRenderer", "ReflectionProbe", "Light"
        };
        /// <summary>
        /// The order sets the weight in PickPieceByHints: with three hints, a match on the first
        /// counts 3, the second 2 and the third 1, before the name and material multipliers.
        /// </summary>
        private static readonly string[] StoneHints = { "blackmarble", "stone", "rock" };
        /// <summary>
        /// Reflection handle to the scene's private ZDO-to-view dictionary; when the field is not
        /// found this is null and RebuildEarlyInstances does nothing.
        /// </summary>
        private static readonly FieldInfo SceneInstances = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);

        // The Class Obelisk prefab, kept so its refinements can be applied again once a world
        // scene has loaded.
        private static UnityEngine.GameObject _prefab;
        /// <summary>
        /// Whether the kept prefab got a custom texture; OnWorldScene copies it into the new entry
        /// so ApplyStoneLook does not overwrite that texture.
        /// </summary>
        private static bool _prefabCustom;

        /// <summary>
        /// Optional source of the mount prefab name; when it is unset or throws, CurrentMountName
        /// falls back to MountedPrefabName.
        /// </summary>
        internal static Func<string> MountedPrefabProvider;
        internal static string MountedPrefabName = "SwordIron";

        /// <summary>
        /// Returns the provider's result as it is, null included, and only uses MountedPrefabName
        /// when there is no provider or the provider throws.
        /// </summary>
        private static string CurrentMountName()
        {
            try
            {
                if (MountedPrefabProvider != null)
                {
                    return MountedPrefabProvider();
                }
            }
            catch (System.Exception)
            {
            }

            return MountedPrefabName;
        }

        /// <summary>
        /// Phase one, run on the piece prefab, where each step depends on the ones before it:
        /// CaptureMaterial must see the vanilla renderers before new ones are added, and the
        /// collider and light steps find the model child that TryBuildFromObj creates. Most steps
        /// log their own failures; anything that escapes lands in the outer catch.
        /// </summary>
        internal static void Apply(UnityEngine.GameObject root)
        {
            try
            {
                if (root == null)
                {
                    return;
                }

                // Called here, again before queuing, and in the catch block, so it runs whichever
                // way setup ends.
                ClassObeliskGlow.Ensure();
                // Added only when missing, so repeated Apply calls on the same root do not stack
                // components.
                if (root.GetComponent<ClassObeliskNearby>() == null)
                {
                    root.AddComponent<ClassObeliskNearby>();
                }

                // Taken before any renderer is disabled or added, so it comes from the vanilla
                // renderers; it is the stone used for the model and the base that a custom texture
                // is cloned from.
                UnityEngine.Material stone = CaptureMaterial(root);
                StripVanillaVisuals(root);
                UnityEngine.Material textured = LoadCustomMaterial(stone);
                // A custom texture wins; otherwise the captured vanilla material is used, and that
                // may be null.
                UnityEngine.Material surface = textured ?? stone;

                // Primitives are built only when the OBJ path returns false; the primitive build
                // has no ModelName child, which later steps treat as their fallback case.
                if (!TryBuildFromObj(root, surface))
                {
                    BuildStonework(root, surface);
                }
                // Runs after the model exists and disables every enabled renderer outside the
                // model subtree.
                HideStrayRenderers(root);
                FitCollider(root);
                ApplyText(root);
                EnsureGlowLight(root);
                EnsureIcon(root);

                ClassObeliskGlow.Ensure();
                // Tick takes over from here; CustomSurface later tells ApplyStoneLook whether it
                // may replace the surface materials.
                Queue.Add(new Pending
                {
                    Root = root,
                    CustomSurface = textured != null
                });

                // Only the last root passed to Apply is kept for OnWorldScene.
                _prefab = root;
                _prefabCustom = textured != null;

                ObeliskLog.Info("[ValheimWeaponClasses] Class Obelisk geometry built; stone surface, break effects and recipe will be applied once the world is loaded.");
            }
            catch (Exception ex)
            {
                ClassObeliskGlow.Ensure();
                UnityEngine.Debug.LogError("[ValheimWeaponClasses] Obelisk visual setup failed: " + ex);
            }
        }

        /// <summary>
        /// Keep running every frame until the recipe, the stone surface and the real vanilla
        /// destruction effects have been applied (they need ObjectDB and ZNetScene, which arrive
        /// after the piece has been created).
        /// </summary>
        internal static void Tick()
        {
            // An empty queue is the usual case once setup is finished, so this returns at once.
            if (Queue.Count == 0)
            {
                return;
            }

            // Walks backwards so that RemoveAt on the current index does not shift entries still
            // to be visited.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Pending pending = Queue[i];
                // A root destroyed by Unity compares equal to null and is dropped without further
                // work.
                if (pending.Root == null)
                {
                    Queue.RemoveAt(i);
                    continue;
                }

                // Counts every call, including the ones that skip the work below.
                pending.Tries++;
                // Work runs on every try up to WarnAfterTries; past that it runs only on every
                // SlowRetryFrames-th try, unless ZNetScene exists, which brings the entry back to
                // every try. Example without a scene: tries 901 to 929 are skipped and try 930
                // runs.
                bool slowPass = pending.Tries <= WarnAfterTries
                    || pending.Tries % SlowRetryFrames == 0
                    || ZNetScene.instance != null;
                if (!slowPass)
                {
                    continue;
                }

                // ApplyRecipe returns false only while the piece, ObjectDB or the Wood and Stone
                // items are missing, so this is retried until they exist.
                if (!pending.RecipeDone && ApplyRecipe(pending.Root))
                {
                    pending.RecipeDone = true;
                }

                // Gated on the recipe, so the look is only tried once ObjectDB is there; the
                // second argument lets the stone material replace surfaces only when no custom
                // texture was loaded.
                if (pending.RecipeDone && !pending.LookDone && ApplyStoneLook(pending.Root, !pending.CustomSurface))
                {
                    pending.LookDone = true;
                }

                if ((pending.RecipeDone && pending.LookDone) && !pending.TrophyDone)
                {
                    // TryMountVanillaTrophy returns true, so this step completes as soon as it is
                    // reached.
                    pending.TrophyDone = TryMountVanillaTrophy(pending.Root);
                }

                // Sparks are tried once recipe, look and trophy are done; SparksDone is read back
                // from whether the sparks child now exists.
                if ((pending.RecipeDone && pending.LookDone && pending.TrophyDone) && !pending.SparksDone)
                {
                    EnsureCrackSparks(pending.Root);
                    pending.SparksDone = pending.Root.transform.Find("ObeliskCrackSparks") != null;
                }

                // Completion does not wait for SparksDone: the entry leaves on the same pass that
                // finished the other three, so sparks get this one attempt for this entry.
                if (pending.RecipeDone && pending.LookDone && pending.TrophyDone)
                {
                    Queue.RemoveAt(i);
                    // The prefab is finished at this point, so obelisks spawned from its earlier
                    // state can be rebuilt from it.
                    RebuildEarlyInstances(pending.Root);
                }
                else if (!pending.Warned && pending.Tries > WarnAfterTries)
                {
                    // Warned limits this to one warning per entry; OnWorldScene resets Tries but
                    // leaves Warned as it is.
                    pending.Warned = true;
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Class Obelisk is still waiting for the world (ZNetScene/ObjectDB) to finish loading; retrying slowly.");
                }
            }
        }

        /// <summary>
        /// Called when a world scene is entered: queues the kept prefab again so the stone look and
        /// recipe are re-applied against the new scene.
        /// </summary>
        internal static void OnWorldScene()
        {
            // Nothing to redo until Apply has run at least once and its root is still alive.
            if (_prefab == null)
            {
                return;
            }

            Pending pending = null;
            // An entry still queued for the prefab is reused rather than duplicated; if several
            // match, the last one is taken.
            foreach (Pending candidate in Queue)
            {
                if (candidate.Root == _prefab)
                {
                    pending = candidate;
                }
            }

            if (pending == null)
            {
                // A new entry starts with recipe and look not done, so both are applied again; the
                // trophy step is marked done, and sparks count as done when the sparks child
                // already exists.
                pending = new Pending
                {
                    Root = _prefab,
                    CustomSurface = _prefabCustom,
                    TrophyDone = true,
                    SparksDone = _prefab.transform.Find("ObeliskCrackSparks") != null
                };
                Queue.Add(pending);
            }

            // Resetting Tries puts the entry back on the every-try schedule, and the immediate
            // Tick gives it a first pass now instead of at the next call.
            pending.Tries = 0;
            Tick();
        }

        /// <summary>
        /// Obelisks that were instantiated before the prefab was finished are destroyed, so the
        /// scene creates them again from the finished prefab.
        /// </summary>
        private static void RebuildEarlyInstances(UnityEngine.GameObject prefab)
        {
            try
            {
                // The scene and the reflected field must both be present, and the field value must
                // really be a ZDO-to-view dictionary; otherwise there is nothing to rebuild.
                ZNetScene scene = ZNetScene.instance;
                Dictionary<ZDO, ZNetView> instances = scene != null && SceneInstances != null
                    ? SceneInstances.GetValue(scene) as Dictionary<ZDO, ZNetView>
                    : null;
                if (instances == null || prefab == null)
                {
                    return;
                }

                // Scene objects are matched through their ZDO's prefab hash, which is the stable
                // hash of the prefab name.
                int prefabHash = prefab.name.GetStableHashCode();
                List<ZNetView> stale = new List<ZNetView>();
                foreach (KeyValuePair<ZDO, ZNetView> entry in instances)
                {
                    // Only persistent ZDOs are collected, and into a separate list, because the
                    // dictionary cannot be changed while it is being enumerated.
                    if (entry.Key != null && entry.Value != null && entry.Key.GetPrefab() == prefabHash && entry.Key.Persistent)
                    {
                        stale.Add(entry.Value);
                    }
                }

                foreach (ZNetView view in stale)
                {
                    // The ZDO is read before ResetZDO detaches it from the view, so the dictionary
                    // entry can still be removed by that key; the view's game object is then
                    // destroyed.
                    ZDO zdo = view.GetZDO();
                    view.ResetZDO();
                    instances.Remove(zdo);
                    UnityEngine.Object.Destroy(view.gameObject);
                }

                // Logs only when something was rebuilt.
                if (stale.Count > 0)
                {
                    ObeliskLog.Info("[ValheimWeaponClasses] " + stale.Count + " Class Obelisk(s) were in the world before the prefab was finished; they are put up again with their real look.");
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not refresh obelisks placed before the prefab was finished: " + ex.Message);
            }
        }

        /// <summary>
        /// Vanilla renderers are only disabled, so they stay on the prefab, while colliders and
        /// effect areas on child objects are removed; those on the root itself stay, and
        /// FitCollider later reuses or adds the root box collider.
        /// </summary>
        private static void StripVanillaVisuals(UnityEngine.GameObject root)
        {
            foreach (UnityEngine.Renderer renderer in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                renderer.enabled = false;
            }

            UnityEngine.Collider[] colliders = root.GetComponentsInChildren<UnityEngine.Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].gameObject != root)
                {
                    // DestroyImmediate removes the component at once, so later
                    // GetComponentsInChildren calls during the same setup no longer return it.
                    UnityEngine.Object.DestroyImmediate(colliders[i]);
                }
            }

            EffectArea[] areas = root.GetComponentsInChildren<EffectArea>(true);
            for (int i = 0; i < areas.Length; i++)
            {
                if (areas[i] != null && areas[i].gameObject != root)
                {
                    UnityEngine.Object.DestroyImmediate(areas[i]);
                }
            }
        }

        /// <summary>
        /// Makes one unit-sized primitive, strips its collider so only the root box collider
        /// counts, and sets its position and scale in root-local space; a null material leaves the
        /// primitive's default material.
        /// </summary>
        private static void Part(UnityEngine.GameObject root, UnityEngine.PrimitiveType type, UnityEngine.Vector3 position, UnityEngine.Vector3 scale, UnityEngine.Material material)
        {
            UnityEngine.GameObject part = UnityEngine.GameObject.CreatePrimitive(type);
            part.name = "ObeliskPart";
            UnityEngine.Object.DestroyImmediate(part.GetComponent<UnityEngine.Collider>());
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            UnityEngine.Renderer renderer = part.GetComponent<UnityEngine.Renderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Returns true, and Tick uses that return value to mark the trophy step done.
        /// </summary>
        private static bool TryMountVanillaTrophy(UnityEngine.GameObject root)
        {
            return true;
        }

        /// <summary>
        /// Builds an unparented scene copy of the particle child of the garland prefab for
        /// EnsureCrackSparks to clone; via describes where the prefab was found. The caller owns
        /// the copy and destroys it.
        /// </summary>
        private static UnityEngine.GameObject BuildGlowEmitter(out string via)
        {
            via = null;
            UnityEngine.GameObject source = FindVanillaPrefab(GlowSourcePrefab, out via);
            if (source == null)
            {
                return null;
            }

            // Takes the first transform, the prefab root included, whose name contains this text,
            // ignoring case.
            UnityEngine.Transform particles = FindDeepChild(source.transform, "Particle System");
            if (particles == null)
            {
                return null;
            }

            UnityEngine.GameObject emitter = UnityEngine.Object.Instantiate(particles.gameObject);
            emitter.name = "ObeliskGlowEmitter";
            // Removes the network components, so the copy carries no ZNetView or sync components.
            StripNetworking(emitter);
            emitter.SetActive(true);

            // Each system, inactive ones included, is set to emit, loop and play on awake, so
            // every clone made from this copy starts emitting by itself.
            UnityEngine.ParticleSystem[] systems = emitter.GetComponentsInChildren<UnityEngine.ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                UnityEngine.ParticleSystem system = systems[i];
                if (system == null)
                {
                    continue;
                }
                UnityEngine.ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = true;
                UnityEngine.ParticleSystem.MainModule main = system.main;
                main.playOnAwake = true;
                main.loop = true;
                system.Play(true);
            }

            // The via text only feeds the log line in EnsureCrackSparks; an emitter with no
            // particle systems is still returned.
            if (systems.Length == 0)
            {
                via = via + " (NO PARTICLE SYSTEM FOUND)";
            }
            via = via + " (piece_FairylightGarland/" + particles.name + ", " + systems.Length + " system(s))";
            return emitter;
        }

        /// <summary>
        /// Substring search rather than an exact name: the first match in GetComponentsInChildren
        /// order wins, and that order includes the start transform itself and inactive children.
        /// </summary>
        private static UnityEngine.Transform FindDeepChild(UnityEngine.Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            UnityEngine.Transform[] children = root.GetComponentsInChildren<UnityEngine.Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i] != null && children[i].name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return children[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Diagnostic only: logs up to 14 prefab names containing fx that carry a ParticleSystem,
        /// to show which effects exist when no spark source was found.
        /// </summary>
        private static void DumpEffectPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Sparks: ZNetScene is not ready, cannot list effects.");
                return;
            }

            StringBuilder names = new StringBuilder();
            int count = 0;
            for (int i = 0; i < scene.m_prefabs.Count && count < 14; i++)
            {
                UnityEngine.GameObject prefab = scene.m_prefabs[i];
                if (prefab == null)
                {
                    continue;
                }
                bool isEffect = prefab.name.IndexOf("fx", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.name.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isEffect && prefab.GetComponentInChildren<UnityEngine.ParticleSystem>(true) != null)
                {
                    names.Append(prefab.name).Append(' ');
                    count++;
                }
            }

            if (count == 0)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Sparks: no fx/vfx prefab with a ParticleSystem in ZNetScene (" + scene.m_prefabs.Count + " prefabs scanned).");
                return;
            }
            ObeliskLog.Info("[ValheimWeaponClasses] Sparks: effect prefabs available -> " + names.ToString().Trim());
        }

        /// <summary>
        /// Second spark source, used when the garland copy cannot be built: the named sparkle
        /// prefab first, then a scan of ZNetScene by hints.
        /// </summary>
        private static UnityEngine.GameObject FindEffectPrefab(out string via)
        {
            via = null;
            UnityEngine.GameObject sparkle = FindVanillaPrefab(SparklePrefab, out via);
            if (sparkle != null)
            {
                return sparkle;
            }

            string[] hints = { "itemspark", "sparkle", "hitspark", "hit_spark", "sparks", "glow" };
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                return null;
            }

            // Hints are the outer loop, so an earlier hint beats any later one whatever the prefab
            // order; within one hint, the first prefab in the list with a ParticleSystem wins.
            for (int h = 0; h < hints.Length; h++)
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    UnityEngine.GameObject prefab = scene.m_prefabs[i];
                    if (prefab != null
                        && prefab.name.IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0
                        && prefab.GetComponentInChildren<UnityEngine.ParticleSystem>(true) != null)
                    {
                        via = "ZNetScene.m_prefabs (matched: " + prefab.name + ")";
                        return prefab;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Places up to MaxCrackSparks emitters on the fissure renderers under a single
        /// ObeliskCrackSparks child; this method and Tick use that child's existence to tell
        /// whether it already ran.
        /// </summary>
        private static void EnsureCrackSparks(UnityEngine.GameObject root)
        {
            if (root == null || root.transform.Find("ObeliskCrackSparks") != null)
            {
                return;
            }

            string via;
            UnityEngine.GameObject source = BuildGlowEmitter(out via);
            // Only the garland copy is owned and destroyed afterwards; a prefab from
            // FindEffectPrefab is a shared asset and must stay alive.
            bool ownsSource = source != null;
            if (source == null)
            {
                source = FindEffectPrefab(out via);
            }
            // With no source at all nothing is created, so SparksDone stays false.
            if (source == null)
            {
                if (!_loggedSparksMissing)
                {
                    _loggedSparksMissing = true;
                    DumpEffectPrefabs();
                }
                return;
            }

            try
            {
                UnityEngine.GameObject holder = new UnityEngine.GameObject("ObeliskCrackSparks");
                holder.transform.SetParent(root.transform, false);
                // Collected after the holder is made, but the holder has no renderer of its own
                // yet.
                UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
                int placed = 0;
                for (int i = 0; i < renderers.Length && placed < MaxCrackSparks; i++)
                {
                    UnityEngine.Renderer renderer = renderers[i];
                    // Index i counts all renderers under the root, not only fissures, so a fissure
                    // renderer is used only when its index is divisible by three. Example:
                    // fissures at indices 4 to 9 get sparks at 6 and 9.
                    if (renderer == null || renderer.name.IndexOf("MAT_Wave_", StringComparison.OrdinalIgnoreCase) < 0 || i % 3 != 0)
                    {
                        continue;
                    }

                    UnityEngine.GameObject spark = UnityEngine.Object.Instantiate(source, holder.transform);
                    // Placed at the centre of the fissure's world bounds, with the clone's scale
                    // reset to one relative to the holder.
                    spark.transform.position = renderer.bounds.center;
                    spark.transform.localScale = UnityEngine.Vector3.one;
                    StripNetworking(spark);
                    if (spark.GetComponent<SparkDriver>() == null)
                    {
                        spark.AddComponent<SparkDriver>();
                    }
                    placed++;
                }

                // An empty holder is removed, so the sparks child does not exist and Tick does not
                // record sparks as done.
                if (placed == 0)
                {
                    UnityEngine.Object.DestroyImmediate(holder);
                    return;
                }
                ObeliskLog.Info("[ValheimWeaponClasses] Fissure sparks: " + placed + " emitter(s) from '" + SparklePrefab + "' via " + via + ".");
            }
            finally
            {
                // Runs on both success and failure; the copy is deactivated first so it stops
                // emitting before the deferred Destroy takes effect.
                if (ownsSource && source != null)
                {
                    source.SetActive(false);
                    UnityEngine.Object.Destroy(source);
                }
            }
        }

        /// <summary>
        /// Matches by type name rather than by type, removing ZNetView, ZSyncTransform and
        /// ZNetController from the object and its children, inactive ones included.
        /// </summary>
        private static void StripNetworking(UnityEngine.GameObject effect)
        {
            foreach (UnityEngine.Component component in effect.GetComponentsInChildren<UnityEngine.Component>(true))
            {
                if (component == null)
                {
                    continue;
                }
                string typeName = component.GetType().Name;
                if (typeName == "ZNetView" || typeName == "ZSyncTransform" || typeName == "ZNetController")
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring test against six weapon words; a null name counts as empty
        /// and gives false. Example: 'SwordIron' matches on 'Sword'.
        /// </summary>
        private static bool IsWeaponMount(string prefabName)
        {
            string name = prefabName ?? string.Empty;
            return name.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Axe", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Mace", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Spear", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks up a prefab by name in three places, in order: ObjectDB items by case-insensitive
        /// exact name, then ZNetScene.GetPrefab, then a case-insensitive scan of the scene's prefab
        /// list. via names the place that answered and stays null when nothing is found.
        /// </summary>
        private static UnityEngine.GameObject FindVanillaPrefab(string name, out string via)
        {
            via = null;
            ObjectDB db = ObjectDB.instance;
            if (db != null && db.m_items != null)
            {
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    UnityEngine.GameObject item = db.m_items[i];
                    if (item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        via = "ObjectDB.m_items";
                        return item;
                    }
                }
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                UnityEngine.GameObject prefab = scene.GetPrefab(name);
                if (prefab != null)
                {
                    via = "ZNetScene.GetPrefab";
                    return prefab;
                }
                if (scene.m_prefabs != null)
                {
                    for (int i = 0; i < scene.m_prefabs.Count; i++)
                    {
                        UnityEngine.GameObject candidate = scene.m_prefabs[i];
                        if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            via = "ZNetScene.m_prefabs";
                            return candidate;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Makes a trophy copy inert: colliders and rigidbodies are removed first, then any
        /// component whose type name is in TrophyStripTypes.
        /// </summary>
        private static void StripTrophyBehaviours(UnityEngine.GameObject trophy)
        {
            UnityEngine.Collider[] colliders = trophy.GetComponentsInChildren<UnityEngine.Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(colliders[i]);
                }
            }

            UnityEngine.Rigidbody[] bodies = trophy.GetComponentsInChildren<UnityEngine.Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(bodies[i]);
                }
            }

            foreach (UnityEngine.Component component in trophy.GetComponentsInChildren<UnityEngine.Component>(true))
            {
                // Components that are already destroyed compare equal to null in Unity and are
                // skipped.
                if (component == null)
                {
                    continue;
                }
                string typeName = component.GetType().Name;
                for (int i = 0; i < TrophyStripTypes.Length; i++)
                {
                    if (string.Equals(typeName, TrophyStripTypes[i], StringComparison.Ordinal))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                        // Once the component is destroyed, the remaining names need not be
                        // checked.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A skinned renderer carries its mesh itself; any other renderer needs a MeshFilter on the
        /// same object, and without one the result is null.
        /// </summary>
        private static UnityEngine.Mesh MeshOf(UnityEngine.Renderer renderer)
        {
            UnityEngine.SkinnedMeshRenderer skinned = renderer as UnityEngine.SkinnedMeshRenderer;
            if (skinned != null)
            {
                return skinned.sharedMesh;
            }
            UnityEngine.MeshFilter filter = renderer.GetComponent<UnityEngine.MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Builds a slash path from t up to, but not including, root; if root is not an ancestor,
        /// the path runs to the scene top. Example: root/Model/Part/Rune with t = Rune gives
        /// 'Model/Part/Rune'.
        /// </summary>
        private static string PathOf(UnityEngine.Transform t, UnityEngine.Transform root)
        {
            StringBuilder path = new StringBuilder(t.name);
            for (UnityEngine.Transform parent = t.parent; parent != null && parent != root; parent = parent.parent)
            {
                path.Insert(0, parent.name + "/");
            }
            return path.ToString();
        }

        /// <summary>
        /// Disables and logs every enabled renderer outside the model and the sparks holder;
        /// without a model child it does nothing, so the primitive build is left alone.
        /// </summary>
        private static void HideStrayRenderers(UnityEngine.GameObject root)
        {
            try
            {
                UnityEngine.Transform model = root.transform.Find(ModelName);
                if (model == null)
                {
                    return;
                }

                UnityEngine.Transform sparks = root.transform.Find("ObeliskCrackSparks");
                UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
                int hidden = 0;
                for (int i = 0; i < renderers.Length; i++)
                {
                    UnityEngine.Renderer renderer = renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    UnityEngine.Transform t = renderer.transform;
                    if (t == model || t.IsChildOf(model))
                    {
                        continue;
                    }
                    if (sparks != null && t.IsChildOf(sparks))
                    {
                        continue;
                    }
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                        hidden++;
                        ObeliskLog.Info("[ValheimWeaponClasses] hid stray renderer '" + t.name + "' path '" + PathOf(t, root.transform) + "' local pos " + t.localPosition.ToString() + " scale " + t.lossyScale.ToString());
                    }
                }

                // The first call to get here also logs up to 40 renderers with their paths,
                // positions and enabled state, once per process.
                if (root != null && !_loggedRenderers)
                {
                    _loggedRenderers = true;
                    StringBuilder list = new StringBuilder();
                    for (int i = 0; i < renderers.Length && i < 40; i++)
                    {
                        if (renderers[i] == null)
                        {
                            continue;
                        }
                        list.Append('[').Append(PathOf(renderers[i].transform, root.transform))
                            .Append(" pos=").Append(renderers[i].transform.localPosition)
                            .Append(" on=").Append(renderers[i].enabled).Append("] ");
                    }
                    ObeliskLog.Info("[ValheimWeaponClasses] renderers under root: " + list);
                }

                if (hidden > 0)
                {
                    ObeliskLog.Info("[ValheimWeaponClasses] Hid " + hidden + " leftover prefab renderer(s).");
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not hide stray renderers: " + ex.Message);
            }
        }

        /// <summary>
        /// One pulsing blue point light per side of the obelisk, placed at the centre of that
        /// side's fissure vertices, with a single fallback light when no fissure is found.
        /// </summary>
        private static void EnsureGlowLight(UnityEngine.GameObject root)
        {
            try
            {
                UnityEngine.Transform model = root.transform.Find(ModelName);
                if (model == null)
                {
                    return;
                }

                // A light object left from earlier setup under this name is removed before the
                // per-side lights are made.
                UnityEngine.Transform old = root.transform.Find("ObeliskGlowLight");
                if (old != null)
                {
                    UnityEngine.Object.DestroyImmediate(old.gameObject);
                }

                // Four buckets, one per side: index 0 is +X, 1 is -X, 2 is +Z and 3 is -Z,
                // matching the normals below. minY and maxY start at the extremes so the first
                // vertex sets them.
                UnityEngine.Vector3[] sums = new UnityEngine.Vector3[4];
                int[] counts = new int[4];
                float[] minY = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
                float[] maxY = { float.MinValue, float.MinValue, float.MinValue, float.MinValue };
                UnityEngine.Vector3[] normals = { UnityEngine.Vector3.right, UnityEngine.Vector3.left, UnityEngine.Vector3.forward, UnityEngine.Vector3.back };

                // Fissure renderers are the model parts whose object name contains MAT_Wave_,
                // taken from the OBJ material names that TryBuildFromObj uses as child names.
                foreach (UnityEngine.Renderer renderer in model.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    if (renderer == null || renderer.gameObject.name.IndexOf("MAT_Wave_", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    UnityEngine.Mesh mesh = MeshOf(renderer);
                    if (mesh == null)
                    {
                        continue;
                    }

                    UnityEngine.Vector3[] vertices = mesh.vertices;
                    // Maps the part's mesh-local vertices into the model's local space, so the
                    // height band and side test below are unaffected by the model's scale and
                    // placement.
                    UnityEngine.Matrix4x4 toModel = model.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        UnityEngine.Vector3 p = toModel.MultiplyPoint3x4(vertices[i]);
                        // Only vertices between 0.8 and 3.2 model units high count; all others are
                        // ignored.
                        if (p.y < 0.8f || p.y > 3.2f)
                        {
                            continue;
                        }
                        // The larger of |x| and |z| picks the face and its sign picks the side.
                        // Example: (0.3, 1.5, -0.1) goes to 0 (+X) and (0.1, 2.0, -0.4) goes to 3
                        // (-Z); on a tie the X sides win.
                        int side = UnityEngine.Mathf.Abs(p.x) >= UnityEngine.Mathf.Abs(p.z)
                            ? (p.x >= 0f ? 0 : 1)
                            : (p.z >= 0f ? 2 : 3);
                        sums[side] += p;
                        counts[side]++;
                        if (p.y < minY[side])
                        {
                            minY[side] = p.y;
                        }
                        if (p.y > maxY[side])
                        {
                            maxY[side] = p.y;
                        }
                    }
                }

                int lights = 0;
                for (int side = 0; side < 4; side++)
                {
                    if (counts[side] == 0)
                    {
                        continue;
                    }

                    // The holder is reused by name when it exists, so running this again updates
                    // the same light instead of adding another.
                    string name = "ObeliskCrackLight" + side;
                    UnityEngine.Transform existing = model.Find(name);
                    UnityEngine.GameObject holder = existing != null ? existing.gameObject : new UnityEngine.GameObject(name);
                    if (existing == null)
                    {
                        holder.transform.SetParent(model, false);
                    }

                    // Mean fissure position on that side, pushed 0.06 model units outward along
                    // the side's normal so the light sits just outside the stone. Example: a mean
                    // of (0.4, 1.9, 0) on side 0 gives (0.46, 1.9, 0).
                    UnityEngine.Vector3 centre = sums[side] / counts[side] + normals[side] * 0.06f;
                    UnityEngine.Light light = holder.GetComponent<UnityEngine.Light>();
                    if (light == null)
                    {
                        light = holder.AddComponent<UnityEngine.Light>();
                    }
                    light.type = UnityEngine.LightType.Point;
                    light.color = new UnityEngine.Color(0.34f, 0.64f, 1f);
                    light.intensity = 2.2f;
                    light.range = 1.6f;
                    light.shadows = UnityEngine.LightShadows.None;
                    light.renderMode = UnityEngine.LightRenderMode.ForcePixel;

                    ClassObeliskPulse pulse = holder.GetComponent<ClassObeliskPulse>();
                    if (pulse == null)
                    {
                        pulse = holder.AddComponent<ClassObeliskPulse>();
                    }
                    // The pulse spans at least 0.2 around the centre height: with a single fissure
                    // vertex at y 1.9, TopY is 2.0 and BottomY is 1.8.
                    pulse.TopY = UnityEngine.Mathf.Max(maxY[side], centre.y + 0.1f);
                    pulse.BottomY = UnityEngine.Mathf.Min(minY[side], centre.y - 0.1f);
                    pulse.BaseX = centre.x;
                    pulse.BaseZ = centre.z;
                    pulse.Intensity = 2.2f;
                    pulse.Period = 4.6f;
                    pulse.Phase = 0f;

                    if (holder.GetComponent<CrackLightFade>() == null)
                    {
                        holder.AddComponent<CrackLightFade>();
                    }
                    // The light starts at TopY; BaseX and BaseZ hold its horizontal position for
                    // the pulse component.
                    holder.transform.localPosition = new UnityEngine.Vector3(centre.x, pulse.TopY, centre.z);
                    lights++;
                }

                // When no side had a fissure vertex in the band, one light goes in the model
                // centre at 1.7 units, with no pulse or fade component.
                if (lights == 0)
                {
                    UnityEngine.GameObject fallback = new UnityEngine.GameObject("ObeliskCrackLightFallback");
                    fallback.transform.SetParent(model, false);
                    fallback.transform.localPosition = new UnityEngine.Vector3(0f, 1.7f, 0f);
                    UnityEngine.Light light = fallback.AddComponent<UnityEngine.Light>();
                    light.type = UnityEngine.LightType.Point;
                    light.color = new UnityEngine.Color(0.34f, 0.64f, 1f);
                    light.intensity = 2.2f;
                    light.range = 1.6f;
                    light.shadows = UnityEngine.LightShadows.None;
                    lights = 1;
                }

                ObeliskLog.Info("[ValheimWeaponClasses] Obelisk lit from the fissures: " + lights + " crack light(s), blue, range 1.6 m, pulsing top-to-bottom, no shadows.");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not add the obelisk lights: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the build-menu name and description on the Piece; a root without a Piece is left
        /// alone.
        /// </summary>
        private static void ApplyText(UnityEngine.GameObject root)
        {
            try
            {
                Piece piece = root.GetComponent<Piece>();
                if (piece == null)
                {
                    return;
                }
                piece.m_name = "Class Obelisk";
                piece.m_description = "Ancient runestone of the class orders. Press [E] to choose your combat class.";
                ObeliskLog.Info("[ValheimWeaponClasses] Class Obelisk build-menu text set.");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not set the obelisk text: " + ex.Message);
            }
        }

        /// <summary>
        /// Fits the root box collider to the bounds of the modelled mesh.
        /// </summary>
        private static void FitCollider(UnityEngine.GameObject root)
        {
            try
            {
                // The root box collider is reused when present and otherwise added; each branch
                // below sets its size.
                UnityEngine.Transform model = root.transform.Find(ModelName);
                UnityEngine.BoxCollider box = root.GetComponent<UnityEngine.BoxCollider>();
                if (box == null)
                {
                    box = root.AddComponent<UnityEngine.BoxCollider>();
                }
                // Without a model child, as after BuildStonework, a fixed box 1.3 wide and 3.2
                // tall, standing on the ground, is used; the primitives reach from 0 to about
                // 3.22.
                if (model == null)
                {
                    box.center = new UnityEngine.Vector3(0f, 1.6f, 0f);
                    box.size = new UnityEngine.Vector3(1.3f, 3.2f, 1.3f);
                    return;
                }

                // Each mesh's bounds are scaled by the model's local scale, shifted by the child's
                // plus the model's local position, and merged. Example: bounds centred at (0, 1.5,
                // 0) of size (1, 3, 1), with scale 0.72 and zero offsets, give centre (0, 1.08, 0)
                // and size (0.72, 2.16, 0.72).
                UnityEngine.Vector3 scale = model.localScale;
                UnityEngine.Bounds worldBounds = default(UnityEngine.Bounds);
                bool found = false;
                foreach (UnityEngine.MeshFilter filter in model.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
                {
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    UnityEngine.Bounds b = filter.sharedMesh.bounds;
                    UnityEngine.Vector3 offset = filter.transform.localPosition + model.localPosition;
                    UnityEngine.Bounds scaled = new UnityEngine.Bounds();
                    scaled.center = UnityEngine.Vector3.Scale(b.center, scale) + offset;
                    scaled.size = UnityEngine.Vector3.Scale(b.size, scale);
                    // The first bounds seed the total, because Encapsulate on the default bounds
                    // would also take in the origin.
                    if (!found)
                    {
                        worldBounds = scaled;
                        found = true;
                    }
                    else
                    {
                        worldBounds.Encapsulate(scaled);
                    }
                }

                // A model with no usable mesh gets a fixed box instead.
                if (!found)
                {
                    box.center = new UnityEngine.Vector3(0f, 1.1f, 0f);
                    box.size = new UnityEngine.Vector3(1.14f, 2.19f, 1.14f);
                    return;
                }

                box.center = worldBounds.center;
                box.size = worldBounds.size;
                // Setting isTrigger to false makes it a solid collider rather than an overlap
                // trigger.
                box.isTrigger = false;
                ObeliskLog.Info("[ValheimWeaponClasses] Class Obelisk collider fitted to the model: size " + box.size.ToString() + ", centre " + box.center.ToString() + ".");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not fit the obelisk collider: " + ex.Message);
            }
        }

        /// <summary>
        /// The folder lives under the BepInEx config path.
        /// </summary>
        private static string TextureFolder()
        {
            return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, TextureFolderName);
        }

        /// <summary>
        /// Returns a material that copies the captured stonework look but carries the texture the
        /// player dropped into BepInEx/config/ValheimWeaponClasses, or null when there is nothing
        /// to load (the caller then keeps the plain stone it captured).
        ///
        /// The clone keeps the base material's shader and settings: only the main texture is
        /// replaced.
        /// </summary>
        private static UnityEngine.Material LoadCustomMaterial(UnityEngine.Material baseMaterial)
        {
            try
            {
                string folder = TextureFolder();
                string found = null;
                // Stops at the first file that exists, following the order of TextureFileNames.
                for (int i = 0; i < TextureFileNames.Length && found == null; i++)
                {
                    string candidate = System.IO.Path.Combine(folder, TextureFileNames[i]);
                    if (System.IO.File.Exists(candidate))
                    {
                        found = candidate;
                    }
                }

                if (found == null)
                {
                    if (!_loggedMissingTexture)
                    {
                        _loggedMissingTexture = true;
                        // Creating the folder shows the player where to drop the file; any failure
                        // there is ignored.
                        try { System.IO.Directory.CreateDirectory(folder); } catch { }
                        ObeliskLog.Info("[ValheimWeaponClasses] No obelisk texture found. Drop obelisk.png into " + folder + " to give the Class Obelisk your own look.");
                    }
                    return null;
                }

                // A custom texture needs a base material to copy its shader and settings from, so
                // without one the file is not even read.
                if (baseMaterial == null)
                {
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Found " + System.IO.Path.GetFileName(found) + " but no base material to clone; keeping plain stone.");
                    return null;
                }

                byte[] bytes = System.IO.File.ReadAllBytes(found);
                // A 2x2 placeholder; TryDecode either lets LoadImage resize it or reinitialises it
                // to the raw size.
                UnityEngine.Texture2D texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
                if (!TryDecode(texture, bytes, found))
                {
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not decode " + System.IO.Path.GetFileName(found) + "; falling back to stone.");
                    return null;
                }
                // Repeat wrapping makes UVs outside 0 to 1 tile the image.
                texture.wrapMode = UnityEngine.TextureWrapMode.Repeat;

                // The Material copy constructor copies the base's shader and properties, so only
                // the main texture differs.
                UnityEngine.Material material = new UnityEngine.Material(baseMaterial);
                material.mainTexture = texture;
                ObeliskLog.Info("[ValheimWeaponClasses] Loaded custom obelisk texture: " + found);
                return material;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[ValheimWeaponClasses] Failed to load the obelisk texture: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// PNG is decoded by Unity's ImageConversion when the runtime exposes it (looked up
        /// through reflection).
        /// The raw fallback is width + height as little-endian int32 followed by RGBA32.
        /// </summary>
        private static bool TryDecode(UnityEngine.Texture2D texture, byte[] bytes, string path)
        {
            // Requires more than eight bytes and the first four bytes of the PNG file signature;
            // anything else is read as raw RGBA.
            bool isPng = bytes.Length > 8
                && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;

            if (isPng)
            {
                // ImageConversion is looked up through reflection by its assembly-qualified name,
                // so a runtime without that module gives null here and a warning.
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                MethodInfo loadImage = conversion == null ? null : conversion.GetMethod("LoadImage", new Type[] { typeof(UnityEngine.Texture2D), typeof(byte[]) });
                if (loadImage == null)
                {
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] PNG decoding unavailable in this runtime; provide obelisk.rgba instead.");
                    return false;
                }
                // LoadImage is static, hence the null target; its bool result is returned as it
                // is.
                return (bool)loadImage.Invoke(null, new object[] { texture, bytes });
            }

            if (bytes.Length < 8)
            {
                return false;
            }
            // Width and height are read with BitConverter in the machine's byte order, and the
            // pixel data is width x height x 4 bytes. Example: a 2x2 image needs 16 pixel bytes,
            // so the file must be at least 24 bytes long; extra bytes are ignored.
            int width = BitConverter.ToInt32(bytes, 0);
            int height = BitConverter.ToInt32(bytes, 4);
            int pixels = width * height * 4;
            // A product that overflows to zero or below is rejected, along with non-positive sizes
            // and files too short for the pixel data.
            if (width <= 0 || height <= 0 || pixels <= 0 || bytes.Length < 8 + pixels)
            {
                return false;
            }

            byte[] rgba = new byte[pixels];
            Array.Copy(bytes, 8, rgba, 0, pixels);
            // Reinitialize sets the texture to the file's size without mipmaps, so the raw bytes
            // match its layout exactly.
            texture.Reinitialize(width, height, UnityEngine.TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(rgba);
            texture.Apply();
            return true;
        }

        // ------------------------------------------------------------------
        // Stonework geometry
        // ------------------------------------------------------------------

        /// <summary>
        /// Builds the obelisk from the embedded OBJ resource, one child object per part, scaled
        /// by ModelScale. Returns false when the mesh is unavailable so BuildStonework keeps the
        /// plain primitives.
        /// </summary>
        private static bool TryBuildFromObj(UnityEngine.GameObject root, UnityEngine.Material surface)
        {
            try
            {
                // An empty or missing resource means the primitive build is used.
                string text = ObjMeshLoader.ReadResource(System.Reflection.Assembly.GetExecutingAssembly(), ObjResource);
                if (string.IsNullOrEmpty(text))
                {
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Obelisk OBJ resource missing (" + ObjResource + "); using primitive geometry.");
                    return false;
                }

                System.Collections.Generic.List<ObjPart> parts = ObjMeshLoader.Parse(text);
                if (parts == null || parts.Count == 0)
                {
                    return false;
                }

                // The holder carries the ModelName that other steps look for, and its scale
                // applies to every part below it.
                UnityEngine.GameObject holder = new UnityEngine.GameObject(ModelName);
                holder.transform.SetParent(root.transform, false);
                holder.transform.localScale = UnityEngine.Vector3.one * ModelScale;

                int plaques = 0;
                bool medallion = false;
                for (int i = 0; i < parts.Count; i++)
                {
                    ObjPart part = parts[i];
                    // Parts with no vertices or no triangles are skipped, but they are still
                    // counted in the logged part total.
                    if (part.Vertices.Count == 0 || part.Triangles.Count == 0)
                    {
                        continue;
                    }

                    // The child takes the OBJ material name, and later code matches on that name:
                    // MAT_Wave_ for fissures, Wave_ followed by a number, Emblem_, and Rune.
                    UnityEngine.GameObject child = new UnityEngine.GameObject(part.MaterialName ?? "part");
                    child.transform.SetParent(holder.transform, false);
                    child.AddComponent<UnityEngine.MeshFilter>().sharedMesh = part.Build();
                    UnityEngine.MeshRenderer renderer = child.AddComponent<UnityEngine.MeshRenderer>();
                    string materialName = part.MaterialName ?? string.Empty;
                    // Class emblems get their class's plaque material and runes the rune material;
                    // every other part keeps the stone surface.
                    int emblemAt = materialName.IndexOf("Emblem_", System.StringComparison.OrdinalIgnoreCase);
                    if (emblemAt >= 0)
                    {
                        // The class key is everything after Emblem_. Example: 'MAT_Emblem_Archer'
                        // gives 'Archer'.
                        string classKey = materialName.Substring(emblemAt + "Emblem_".Length);
                        renderer.sharedMaterial = ClassObeliskGlow.PlaqueMaterial(classKey, surface);
                        plaques++;
                    }
                    else if (materialName.IndexOf("Rune", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        renderer.sharedMaterial = ClassObeliskGlow.RuneMaterial(surface);
                        medallion = true;
                    }
                    else
                    {
                        renderer.sharedMaterial = surface;
                    }
                }

                ObeliskLog.Info("[ValheimWeaponClasses] Class Obelisk assembled from the modelled mesh: " + parts.Count + " parts, " + plaques + " class plaques" + (medallion ? ", 1 medallion rune." : "."));
                // True once the holder exists, even if every part was skipped.
                return true;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("[ValheimWeaponClasses] Modelled obelisk failed, using primitives: " + ex);
                return false;
            }
        }

        private static void BuildStonework(UnityEngine.GameObject root, UnityEngine.Material material)
        {
            // Primitive fallback: base, plinth, body, band, cap and tip.
            Part(root, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0f, 0.15f, 0f), new UnityEngine.Vector3(1.3f, 0.3f, 1.3f), material);
            Part(root, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0f, 0.34f, 0f), new UnityEngine.Vector3(0.95f, 0.1f, 0.95f), material);
            // Unity's cylinder is 2 units tall, so a y scale of 1.32 makes it 2.64 tall, from 0.33
            // to 2.97; the cubes are unit-sized, so the base spans 0 to 0.3 and the tip 3.06 to
            // 3.22.
            Part(root, UnityEngine.PrimitiveType.Cylinder, new UnityEngine.Vector3(0f, 1.65f, 0f), new UnityEngine.Vector3(0.42f, 1.32f, 0.42f), material);
            Part(root, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0f, 1.52f, 0f), new UnityEngine.Vector3(0.6f, 0.12f, 0.6f), material);
            Part(root, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0f, 3.02f, 0f), new UnityEngine.Vector3(0.66f, 0.14f, 0.66f), material);
            Part(root, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0f, 3.14f, 0f), new UnityEngine.Vector3(0.3f, 0.16f, 0.3f), material);
        }

        // ------------------------------------------------------------------
        // Recipe and stone look
        // ------------------------------------------------------------------

        internal static bool ApplyRecipe(UnityEngine.GameObject root)
        {
            try
            {
                Piece piece = root.GetComponent<Piece>();
                ObjectDB db = ObjectDB.instance;
                // Returning false here keeps Tick retrying until the piece and ObjectDB exist.
                if (piece == null || db == null)
                {
                    return false;
                }

                UnityEngine.GameObject woodPrefab = db.GetItemPrefab("Wood");
                UnityEngine.GameObject stonePrefab = db.GetItemPrefab("Stone");
                if (woodPrefab == null || stonePrefab == null)
                {
                    return false;
                }

                ItemDrop wood = woodPrefab.GetComponent<ItemDrop>();
                ItemDrop stone = stonePrefab.GetComponent<ItemDrop>();
                if (wood == null || stone == null)
                {
                    return false;
                }

                // Replaces any earlier requirements with 5 Wood and 5 Stone, both marked to be
                // recovered when the piece is deconstructed.
                piece.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement { m_resItem = wood, m_amount = 5, m_recover = true },
                    new Piece.Requirement { m_resItem = stone, m_amount = 5, m_recover = true }
                };
                ObeliskLog.Info("[ValheimWeaponClasses] Class Obelisk recipe set to 5 Wood + 5 Stone.");
                return true;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not set the obelisk recipe: " + ex.Message);
                // An exception still counts as done, so Tick does not keep retrying a failing
                // step.
                return true;
            }
        }

        /// <summary>
        /// Returns false only while ZNetScene or its prefab list is missing; when no stone piece
        /// scores high enough, or when copying throws, it returns true so Tick moves on.
        /// </summary>
        private static bool ApplyStoneLook(UnityEngine.GameObject root, bool replaceSurface)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null || scene.m_prefabs == null)
                {
                    return false;
                }

                UnityEngine.Material stone;
                UnityEngine.GameObject source = PickPieceByHints(scene, StoneHints, out stone);
                if (source == null || stone == null)
                {
                    UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] No stone build piece found; leaving the obelisk with its placeholder surface.");
                    ReportCandidateNames(scene);
                    return true;
                }

                // Skipped when a custom texture was loaded, so the player's texture stays;
                // destruction effects and health are still copied below.
                if (replaceSurface)
                {
                    ClassObeliskGlow.ResetPlaques();
                    UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
                    UnityEngine.Transform sparks = root.transform.Find("ObeliskCrackSparks");
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        // Renderers under the sparks holder keep their own particle materials.
                        if (sparks != null && renderers[i].transform.IsChildOf(sparks))
                        {
                            continue;
                        }

                        string name = renderers[i].gameObject.name ?? string.Empty;
                        int waveAt = name.IndexOf("Wave_", StringComparison.OrdinalIgnoreCase);
                        int wave;
                        // Wave_ must be followed by a whole number: 'MAT_Wave_3' gives 3 and a
                        // wave material, while 'MAT_Wave_3b' fails the parse and falls through to
                        // the emblem, rune and stone checks.
                        if (waveAt >= 0 && int.TryParse(name.Substring(waveAt + "Wave_".Length), out wave))
                        {
                            renderers[i].sharedMaterial = ClassObeliskGlow.WaveMaterial(wave, stone);
                            continue;
                        }

                        int emblemAt = name.IndexOf("Emblem_", StringComparison.OrdinalIgnoreCase);
                        if (emblemAt >= 0)
                        {
                            string classKey = name.Substring(emblemAt + "Emblem_".Length);
                            renderers[i].sharedMaterial = ClassObeliskGlow.PlaqueMaterial(classKey, stone);
                        }
                        else if (name.IndexOf("Rune", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            renderers[i].sharedMaterial = ClassObeliskGlow.RuneMaterial(stone);
                        }
                        else
                        {
                            // Every other renderer, including the disabled vanilla ones, gets the
                            // stone material.
                            renderers[i].sharedMaterial = stone;
                        }
                    }
                    ClassObeliskGlow.Apply();
                    HideStrayRenderers(root);
                }

                // Hit and destruction effects come from the chosen vanilla piece; its health is
                // copied only when positive.
                WearNTear target = root.GetComponent<WearNTear>();
                WearNTear reference = source.GetComponent<WearNTear>();
                if (target != null && reference != null)
                {
                    target.m_destroyedEffect = reference.m_destroyedEffect;
                    target.m_hitEffect = reference.m_hitEffect;
                    if (reference.m_health > 0f)
                    {
                        target.m_health = reference.m_health;
                    }
                    ObeliskLog.Info("[ValheimWeaponClasses] Obelisk now uses stone surface and destruction effects from '" + source.name + "' (material '" + stone.name + "').");
                }
                else
                {
                    ObeliskLog.Info("[ValheimWeaponClasses] Obelisk re-skinned with stone material '" + stone.name + "' from '" + source.name + "'.");
                }
                return true;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not copy stone look/effects: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Scores every destructible build piece by how well its name and textured material match
        /// the hints (earlier hints weigh more) and returns the best one, or null below a score of 3.
        /// </summary>
        private static UnityEngine.GameObject PickPieceByHints(ZNetScene scene, string[] hints, out UnityEngine.Material chosen)
        {
            UnityEngine.GameObject best = null;
            UnityEngine.Material bestMaterial = null;
            int bestScore = 0;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                UnityEngine.GameObject prefab = scene.m_prefabs[i];
                if (prefab == null)
                {
                    continue;
                }
                // Only build pieces that also have WearNTear are considered.
                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear == null || prefab.GetComponent<Piece>() == null)
                {
                    continue;
                }

                UnityEngine.Material material = null;
                // The first renderer whose material has a main texture supplies the material; a
                // piece without one is skipped.
                foreach (UnityEngine.Renderer renderer in prefab.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    UnityEngine.Material candidate = renderer.sharedMaterial;
                    if (candidate != null && candidate.mainTexture != null)
                    {
                        material = candidate;
                        break;
                    }
                }
                if (material == null)
                {
                    continue;
                }

                string prefabName = prefab.name ?? string.Empty;
                string materialName = material.name ?? string.Empty;
                int score = 0;
                // Worked example with StoneHints (weights 3, 2, 1): a piece named 'stone_wall'
                // with material 'stonewall_mat' scores 2x3 + 2x2 = 10, plus 1 with a destroyed
                // effect, while a match only on 'rock' in the material name gives 2, or 3 with the
                // effect.
                for (int h = 0; h < hints.Length; h++)
                {
                    int weight = hints.Length - h;
                    if (prefabName.IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score += weight * 3;
                    }
                    if (materialName.IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score += weight * 2;
                    }
                }
                if (wear.m_destroyedEffect != null)
                {
                    score++;
                }
                // Strictly greater, so on a tie the earlier prefab in the list stays best.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = prefab;
                    bestMaterial = material;
                }
            }

            // A best score below 3 gives no result: in the example above, 2 is rejected and 3 is
            // accepted.
            if (bestScore < 3)
            {
                chosen = null;
                return null;
            }
            chosen = bestMaterial;
            return best;
        }

        /// <summary>
        /// Logs up to 30 build-piece names, comma separated, to show what was available when no
        /// stone piece matched; any exception is swallowed.
        /// </summary>
        private static void ReportCandidateNames(ZNetScene scene)
        {
            try
            {
                StringBuilder names = new StringBuilder();
                for (int count = 0, i = 0; i < scene.m_prefabs.Count && count < 30; i++)
                {
                    UnityEngine.GameObject prefab = scene.m_prefabs[i];
                    if (prefab == null || prefab.GetComponent<Piece>() == null)
                    {
                        continue;
                    }
                    if (count > 0)
                    {
                        names.Append(", ");
                    }
                    names.Append(prefab.name);
                    count++;
                }
                ObeliskLog.Info("[ValheimWeaponClasses] Build pieces seen: " + names);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first material with a shader found on any renderer under the root, inactive
        /// ones included, or null when there is none.
        /// </summary>
        private static UnityEngine.Material CaptureMaterial(UnityEngine.GameObject root)
        {
            try
            {
                foreach (UnityEngine.Renderer renderer in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    UnityEngine.Material material = renderer.sharedMaterial;
                    if (material != null && material.shader != null)
                    {
                        return material;
                    }
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not capture a base material: " + ex.Message);
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Build-menu icon
        // ------------------------------------------------------------------

        /// <summary>
        /// Uses the embedded icon when available, otherwise paints a small obelisk with the class
        /// colours.
        /// </summary>
        private static void EnsureIcon(UnityEngine.GameObject root)
        {
            try
            {
                Piece piece = root.GetComponent<Piece>();
                if (piece == null)
                {
                    return;
                }
                // The embedded and the painted icon are both named obelisk_icon, so a second Apply
                // keeps the icon already set.
                if (piece.m_icon != null && piece.m_icon.name != null && piece.m_icon.name.StartsWith("obelisk_icon"))
                {
                    return;
                }

                UnityEngine.Sprite embedded = LoadEmbeddedIcon();
                if (embedded != null)
                {
                    piece.m_icon = embedded;
                    return;
                }

                // Painted fallback on a 128x128 transparent canvas; Unity textures count y from
                // the bottom, so the base layers are filled first.
                UnityEngine.Texture2D texture = new UnityEngine.Texture2D(128, 128, UnityEngine.TextureFormat.RGBA32, false);
                UnityEngine.Color clear = new UnityEngine.Color(0f, 0f, 0f, 0f);
                UnityEngine.Color stone = new UnityEngine.Color(0.46f, 0.46f, 0.48f, 1f);
                UnityEngine.Color dark = new UnityEngine.Color(0.3f, 0.3f, 0.32f, 1f);
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        texture.SetPixel(x, y, clear);
                    }
                }

                Fill(texture, 22, 76, 0, 10, dark);
                Fill(texture, 28, 70, 10, 16, stone);
                Fill(texture, 34, 64, 16, 22, dark);
                // The shaft tapers linearly from a half-width of 17 at y 22 to about 11 near the
                // top. Example: y 67 gives t 0.5 and a half-width of 14, so x 50 to 77 is filled.
                for (int y = 22; y < 112; y++)
                {
                    float t = (y - 22f) / 90f;
                    int half = (int)UnityEngine.Mathf.Lerp(17f, 11f, t);
                    Fill(texture, 64 - half, 64 + half, y, y + 1, stone);
                }

                UnityEngine.Color[] classColours =
                {
                    new UnityEngine.Color(0.42f, 0.92f, 0.3f),
                    new UnityEngine.Color(0.62f, 0.32f, 1f),
                    new UnityEngine.Color(1f, 0.44f, 0.14f),
                    new UnityEngine.Color(0.28f, 0.62f, 1f),
                    new UnityEngine.Color(1f, 0.76f, 0.24f),
                    new UnityEngine.Color(1f, 0.2f, 0.2f),
                    new UnityEngine.Color(0.2f, 0.95f, 0.88f),
                    new UnityEngine.Color(1f, 0.88f, 0.55f),
                    new UnityEngine.Color(0.86f, 0.22f, 1f),
                    new UnityEngine.Color(0.52f, 0.86f, 1f)
                };
                // Ten swatches in two rows of five, the first five at y 74 and the rest at y 58,
                // with column centres at 46, 55, 64, 73 and 82; each swatch is a 5x5 square from
                // column-2 to column+2.
                for (int i = 0; i < classColours.Length; i++)
                {
                    int row = i < 5 ? 74 : 58;
                    int column = 46 + i % 5 * 9;
                    Fill(texture, column - 2, column + 3, row, row + 5, classColours[i]);
                }

                // A cap wider than the shaft top finishes the shape at y 112 to 117.
                Fill(texture, 52, 76, 112, 118, stone);
                texture.Apply();
                piece.m_icon = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 128f, 128f), new UnityEngine.Vector2(0.5f, 0.5f));
                piece.m_icon.name = "obelisk_icon";
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not build the obelisk icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the half-open box from x0 to x1-1 and from y0 to y1-1, clamped to the texture, so
        /// any part off the edge is dropped.
        /// </summary>
        private static void Fill(UnityEngine.Texture2D texture, int x0, int x1, int y0, int y1, UnityEngine.Color colour)
        {
            for (int y = UnityEngine.Mathf.Max(0, y0); y < UnityEngine.Mathf.Min(texture.height, y1); y++)
            {
                for (int x = UnityEngine.Mathf.Max(0, x0); x < UnityEngine.Mathf.Min(texture.width, x1); x++)
                {
                    texture.SetPixel(x, y, colour);
                }
            }
        }

        /// <summary>
        /// The main icon is tried first, and the sword icon is used when the main one is missing or
        /// cannot be decoded.
        /// </summary>
        private static UnityEngine.Sprite LoadEmbeddedIcon()
        {
            UnityEngine.Sprite sprite = LoadIconResource(EmbeddedIconResource);
            if (sprite == null)
            {
                sprite = LoadIconResource(EmbeddedIconSwordResource);
            }
            return sprite;
        }

        private static UnityEngine.Sprite LoadIconResource(string resource)
        {
            try
            {
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full; a stream that ends early leaves the rest as zeros.
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    // Clamp wrapping stops the opposite edge from bleeding in when the sprite is
                    // sampled at its borders.
                    UnityEngine.Texture2D texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    if (!TryDecode(texture, bytes, resource))
                    {
                        return null;
                    }
                    texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, texture.width, texture.height), new UnityEngine.Vector2(0.5f, 0.5f));
                    // EnsureIcon checks this name to leave an existing icon alone.
                    sprite.name = "obelisk_icon";
                    return sprite;
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Could not load the embedded obelisk icon: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Progress of one queued root through Tick's steps; Tries counts calls and Warned stops
        /// repeated warnings.
        /// </summary>
        private sealed class Pending
        {
            internal UnityEngine.GameObject Root;
            internal bool RecipeDone;
            internal bool LookDone;
            internal bool TrophyDone;
            internal bool SparksDone;
            /// <summary>
            /// True when a custom texture was loaded; ApplyStoneLook then keeps those surfaces.
            /// </summary>
            internal bool CustomSurface;
            internal int Tries;
            internal bool Warned;
        }
    }
}
