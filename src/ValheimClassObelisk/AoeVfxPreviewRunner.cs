/*
 * Spawns effect prefabs, looked up by name through ZNetScene, in front of a player on a timed
 * coroutine, so different effects or settings can be viewed one after another. Each public Begin
 * method starts one coroutine on this component. Play walks a list of prefab names, while the
 * Repeat variants fire one prefab a set number of times, some of them also rescaling it, clearing
 * particle start delays, capping lifetimes or raising the spawn point. Every spawned instance is
 * destroyed six seconds after it appears. When a coroutine ends, including when the player has
 * become null, it destroys the GameObject carrying this runner, which takes along anything else
 * attached to that object.
 */
using UnityEngine;

namespace ValheimClassObelisk
{
    // Spawns candidate prefabs one after another in front of the player so their look can be
    // compared. Destroys itself when done.
    internal class AoeVfxPreviewRunner : MonoBehaviour
    {
        /// <summary>
        /// spacing is the number of seconds between prefabs, and distance is how far ahead of the
        /// player each one appears. The coroutine belongs to this component, so destroying the
        /// component or its GameObject early ends the preview.
        /// </summary>
        public void Begin(Player player, System.Collections.Generic.List<string> prefabs,
                          float spacing, float distance)
        {
            StartCoroutine(Play(player, prefabs, spacing, distance));
        }

        // Hierarchy mode lets the root's scale reach every particle system.
        private static void SetHierarchyScaling(UnityEngine.GameObject root)
        {
            try
            {
                // The true argument includes inactive children, so systems that are switched on
                // later are also moved to Hierarchy mode. If an exception is thrown partway
                // through, the systems already visited keep the new mode.
                foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // MainModule is a struct handle that writes through to its particle system. It
                    // has to be copied into a local first, because a property cannot be assigned
                    // on the struct returned by the main getter.
                    ParticleSystem.MainModule main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[AoePreview] scaling mode failed: " + ex.Message);
            }
        }

        /// <summary>
        /// times is the shot count and spacing the seconds between shots. scale is the uniform
        /// scale for the spawned root. lifeCap is an upper bound on particle start lifetime, where
        /// 0 or less leaves lifetimes alone. yLift is the height above the player's feet.
        /// </summary>
        public void BeginLifted(Player player, string prefabName, int times, float spacing,
                                 float scale, float lifeCap, float yLift)
        {
            StartCoroutine(RepeatLifted(player, prefabName, times, spacing, scale, lifeCap, yLift));
        }

        private System.Collections.IEnumerator RepeatLifted(Player player, string prefabName,
                                                            int times, float spacing, float scale,
                                                            float lifeCap, float yLift)
        {
            // With times of 0 or less the loop body never runs, and the runner destroys itself
            // straight away.
            for (int i = 0; i < times; i++)
            {
                // Unity's overloaded == makes a destroyed Player compare equal to null, so the run
                // stops if the player object has gone.
                if (player == null) break;
                // The position is recomputed for each shot, so turning between shots moves the
                // next effect. For example, a player at (10,0,5) facing +Z with yLift 1.5 gives
                // (10,1.5,9).
                Vector3 pos = player.transform.position
                            + player.transform.forward * 4f + Vector3.up * yLift;
                try
                {
                    // The prefab is looked up on every shot. An unknown name skips the shot
                    // without any log. If ZNetScene.instance is null, the exception is caught and
                    // logged below.
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null)
                    {
                        GameObject f = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                        foreach (ParticleSystem ps in f.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                            // Setting startDelay to 0 makes every system emit at once instead of
                            // following the prefab's staggered timing.
                            main.startDelay = 0f;
                            // The new MinMaxCurve is a single constant, so any curve or random
                            // range the prefab had is replaced. For example, a constant of 3 with
                            // lifeCap 1.2 becomes 1.2, while 0.8 stays 0.8.
                            if (lifeCap > 0f)
                                main.startLifetime = new ParticleSystem.MinMaxCurve(
                                    Mathf.Min(main.startLifetime.constant, lifeCap));
                        }
                        // Scale is applied after the switch to Hierarchy mode so it reaches every
                        // particle system under the root.
                        f.transform.localScale = Vector3.one * scale;
                        // Activates the copy in case the prefab was stored inactive, which would
                        // otherwise leave the instance dormant.
                        if (!f.activeSelf) f.SetActive(true);
                        // The 6-second lifetime does not depend on spacing, so with spacing under
                        // 6 several shots are on screen together.
                        UnityEngine.Object.Destroy(f, 6f);
                        Jotunn.Logger.LogInfo("[AoePreview] lifted shot " + (i + 1) + "/" + times + ": "
                            + prefabName + " y=" + yLift.ToString("0.00") + " scale=" + scale.ToString("0.00"));
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[AoePreview] lifted failed: " + ex.Message);
                }
                // The wait sits outside the try, so a failed shot still keeps the cadence.
                // WaitForSeconds uses scaled time, so a lower timeScale stretches the gap.
                yield return new WaitForSeconds(spacing);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        public void BeginNoWindup(Player player, string prefabName, int times,
                                   float spacing, float scale, float lifeCap)
        {
            StartCoroutine(RepeatNoWindup(player, prefabName, times, spacing, scale, lifeCap));
        }

        /// <summary>
        /// Follows the same steps per shot as RepeatLifted, except the lift is fixed at 0.2 units
        /// above the player's feet.
        /// </summary>
        private System.Collections.IEnumerator RepeatNoWindup(Player player, string prefabName,
                                                              int times, float spacing, float scale,
                                                              float lifeCap)
        {
            for (int i = 0; i < times; i++)
            {
                if (player == null) break;
                Vector3 pos = player.transform.position
                            + player.transform.forward * 4f + Vector3.up * 0.2f;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null)
                    {
                        GameObject f = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                        foreach (ParticleSystem ps in f.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                            main.startDelay = 0f;
                            if (lifeCap > 0f)
                                main.startLifetime = new ParticleSystem.MinMaxCurve(
                                    Mathf.Min(main.startLifetime.constant, lifeCap));
                        }
                        f.transform.localScale = Vector3.one * scale;
                        if (!f.activeSelf) f.SetActive(true);
                        UnityEngine.Object.Destroy(f, 6f);
                        Jotunn.Logger.LogInfo("[AoePreview] nowindup shot " + (i + 1) + "/" + times + ": "
                            + prefabName + " scale=" + scale.ToString("0.00"));
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[AoePreview] nowindup failed: " + ex.Message);
                }
                yield return new WaitForSeconds(spacing);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        public void BeginScaled(Player player, string prefabName, int times, float spacing, float scale)
        {
            StartCoroutine(RepeatScaled(player, prefabName, times, spacing, scale));
        }

        /// <summary>
        /// Unlike the lifted and no-windup variants, it keeps the prefab's start delays and
        /// lifetimes. It scales the root first and then hands it to SetHierarchyScaling. That
        /// helper catches its own errors, so a failure there still lets activation and the 6-second
        /// cleanup run.
        /// </summary>
        private System.Collections.IEnumerator RepeatScaled(Player player, string prefabName,
                                                            int times, float spacing, float scale)
        {
            for (int i = 0; i < times; i++)
            {
                if (player == null) break;
                Vector3 pos = player.transform.position
                            + player.transform.forward * 4f + Vector3.up * 0.2f;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null)
                    {
                        GameObject f = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                        f.transform.localScale = Vector3.one * scale;
                        SetHierarchyScaling(f);
                        if (!f.activeSelf) f.SetActive(true);
                        UnityEngine.Object.Destroy(f, 6f);
                        Jotunn.Logger.LogInfo("[AoePreview] scaled shot " + (i + 1) + "/" + times
                            + ": " + prefabName + " scale=" + scale.ToString("0.00"));
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[AoePreview] scaled repeat failed: " + ex.Message);
                }
                yield return new WaitForSeconds(spacing);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        public void BeginSingle(Player player, string prefabName, int times, float spacing)
        {
            StartCoroutine(Repeat(player, prefabName, times, spacing));
        }

        /// <summary>
        /// The plain variant changes no scale or particle settings, so the prefab plays as
        /// authored.
        /// </summary>
        private System.Collections.IEnumerator Repeat(Player player, string prefabName, int times, float spacing)
        {
            for (int i = 0; i < times; i++)
            {
                if (player == null) break;
                Vector3 pos = player.transform.position
                            + player.transform.forward * 4f + Vector3.up * 0.2f;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null)
                    {
                        GameObject f = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                        if (!f.activeSelf) f.SetActive(true);
                        UnityEngine.Object.Destroy(f, 6f);
                        Jotunn.Logger.LogInfo("[AoePreview] shot " + (i + 1) + "/" + times
                            + ": " + prefabName);
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[AoePreview] repeat failed: " + ex.Message);
                }
                yield return new WaitForSeconds(spacing);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        private System.Collections.IEnumerator Play(Player player, System.Collections.Generic.List<string> prefabs,
                                                    float spacing, float distance)
        {
            // An empty list finishes at once, and a name that appears twice is shown twice. A null
            // list throws when the coroutine first steps.
            foreach (string name in prefabs)
            {
                if (player == null) break;

                // For example, with distance 3, a player at the origin facing +X gets the effect
                // at (3,0.2,0).
                Vector3 pos = player.transform.position
                            + player.transform.forward * distance + Vector3.up * 0.2f;

                // instance is declared outside the try so the delayed Destroy below still runs if
                // SetActive or logging throws after Instantiate succeeded.
                GameObject instance = null;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null)
                    {
                        instance = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                        if (!instance.activeSelf) instance.SetActive(true);
                        Jotunn.Logger.LogInfo("[AoePreview] now showing: " + name);
                    }
                    else
                    {
                        // Only this variant logs a name that cannot be found; the Repeat variants
                        // skip it silently.
                        Jotunn.Logger.LogWarning("[AoePreview] missing prefab: " + name);
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[AoePreview] spawn failed for " + name + ": " + ex.Message);
                }

                if (instance != null) UnityEngine.Object.Destroy(instance, 6f);

                yield return new WaitForSeconds(spacing);
            }

            // Reached when the list is exhausted or the player has gone.
            Jotunn.Logger.LogInfo("[AoePreview] finished");
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
