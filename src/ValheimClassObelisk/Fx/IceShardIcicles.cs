/*
 * Replaces the ice shard staff projectile's visuals through Harmony. When ZNetScene wakes, it
 * hides the projectile prefab's renderers, adds IcicleVisual, and passes its hit effect lists and
 * the staff's launch effect lists through VanillaFxSuppressor.SoundsOf. Because the prefab itself
 * is changed, projectiles spawned from it afterwards carry the same setup. A postfix on
 * Projectile.OnHit then calls IcicleVisual.Shatter when those projectiles hit, and State keeps a
 * readable result.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Fx
{
    [HarmonyPatch]
    internal static class IceShardIcicles
    {
        private const string ProjectileName = "staff_iceshard_projectile";
        private const string StaffName = "StaffIceShards";

        /// <summary>
        /// Last outcome of the Awake postfix: not applied, prefab missing, the applied counts, or
        /// an error message.
        /// </summary>
        public static string State { get; private set; } = "(not applied)";

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            try
            {
                // Skipped when there is no graphics device, as on a headless server.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    return;
                }

                GameObject prefab = __instance.GetPrefab(ProjectileName);
                if (prefab == null)
                {
                    State = "no staff_iceshard_projectile";
                    return;
                }
                // The component marks a prefab as already processed, so a second ZNetScene Awake
                // leaves both the prefab and State unchanged.
                if (prefab.GetComponent<IcicleVisual>() != null)
                {
                    return;
                }

                int hidden = 0;
                // Includes inactive children; only renderers that were enabled are counted in
                // hidden.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                        hidden++;
                    }
                }

                prefab.AddComponent<IcicleVisual>();
                Projectile projectile = prefab.GetComponent<Projectile>();
                if (projectile != null)
                {
                    projectile.m_hitEffects = VanillaFxSuppressor.SoundsOf(projectile.m_hitEffects);
                    projectile.m_hitWaterEffects = VanillaFxSuppressor.SoundsOf(projectile.m_hitWaterEffects);
                }

                int quieted = QuietLaunch(__instance);
                State = "icicles on staff_iceshard_projectile, hid " + hidden.ToString() + " vanilla renderers, " + quieted.ToString() + " launch effect lists sound-only";
                Jotunn.Logger.LogInfo("[ClassFx] " + State);
            }
            catch (Exception ex)
            {
                State = "error: " + ex.Message;
                Jotunn.Logger.LogWarning("[ClassFx] could not swap the ice staff visuals: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies SoundsOf to the staff's four attack effect lists and returns 4, or returns 0
        /// when the staff, its ItemDrop or its attack is missing.
        /// </summary>
        private static int QuietLaunch(ZNetScene scene)
        {
            GameObject staff = scene.GetPrefab(StaffName);
            ItemDrop itemDrop = staff != null ? staff.GetComponent<ItemDrop>() : null;
            Attack attack = itemDrop != null ? itemDrop.m_itemData.m_shared.m_attack : null;
            if (attack == null)
            {
                return 0;
            }

            attack.m_burstEffect = VanillaFxSuppressor.SoundsOf(attack.m_burstEffect);
            attack.m_startEffect = VanillaFxSuppressor.SoundsOf(attack.m_startEffect);
            attack.m_triggerEffect = VanillaFxSuppressor.SoundsOf(attack.m_triggerEffect);
            attack.m_trailStartEffect = VanillaFxSuppressor.SoundsOf(attack.m_trailStartEffect);
            return 4;
        }

        /// <summary>
        /// Lists prefab names starting with "sfx", in any case, that contain ice, glass, shatter or
        /// crystal, alongside the sound IcicleVisual uses.
        /// </summary>
        public static string DebugSounds()
        {
            if (ZNetScene.instance == null)
            {
                return "no ZNetScene";
            }

            List<string> candidates = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                string name = prefab != null ? prefab.name.ToLowerInvariant() : string.Empty;
                if (!name.StartsWith("sfx"))
                {
                    continue;
                }
                if (name.Contains("ice") || name.Contains("glass") || name.Contains("shatter") || name.Contains("crystal"))
                {
                    candidates.Add(prefab.name);
                }
            }
            return "using " + IcicleVisual.BreakSoundName + "; candidates: " + string.Join(", ", candidates);
        }

        /// <summary>
        /// ___m_didHit is Harmony's injection of the projectile's private m_didHit field, read
        /// after OnHit has run. Misses and projectiles without IcicleVisual are ignored, and errors
        /// are logged rather than thrown.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPostfix]
        private static void Projectile_OnHit_Postfix(Projectile __instance, Vector3 hitPoint, bool ___m_didHit)
        {
            try
            {
                if (!___m_didHit)
                {
                    return;
                }

                IcicleVisual icicle = __instance != null ? __instance.GetComponent<IcicleVisual>() : null;
                if (icicle != null)
                {
                    IcicleVisual.Shatter(hitPoint, icicle.Travel);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ClassFx] icicle shatter failed: " + ex.Message);
            }
        }
    }
}
