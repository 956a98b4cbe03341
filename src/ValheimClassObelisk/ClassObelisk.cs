/*
 * Holds small Unity components and a scene hook for the class obelisk's look. SparkDriver
 * configures every child particle system once, at Start, as a looping blue spark emitter.
 * CrackLightFade checks about once a second whether the player or camera is within 40 units, and
 * ramps a light's range between zero and its starting range. A postfix on ZNetScene.Awake calls
 * ClassObeliskVisuals.OnWorldScene. ObeliskLog prints informational messages only outside batch
 * mode.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimClassObelisk
{
    /// <summary>
    /// Sets up every particle system under the object as a slow, looping shower of soft blue sparks.
    /// </summary>
    internal sealed class SparkDriver : MonoBehaviour
    {
        private const float SparkRate = 5f;
        private const float SparkSpeedMin = 0.30f;
        private const float SparkSpeedMax = 0.65f;
        private const float SparkLifeMin = 2.6f;
        private const float SparkLifeMax = 4.2f;
        private const float SparkSizeMin = 0.03f;
        private const float SparkSizeMax = 0.09f;

        private void Start()
        {
            try
            {
                // Passing true includes inactive children, so systems on disabled objects are
                // configured too.
                ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    if (system == null)
                    {
                        continue;
                    }
                    var emission = system.emission;
                    emission.enabled = true;
                    emission.rateOverTime = SparkRate;
                    var main = system.main;
                    main.playOnAwake = true;
                    main.loop = true;
                    // World space leaves already emitted sparks where they were born if the object
                    // moves.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(SparkSpeedMin, SparkSpeedMax);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(SparkLifeMin, SparkLifeMax);
                    main.startSize = new ParticleSystem.MinMaxCurve(SparkSizeMin, SparkSizeMax);
                    var shape = system.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.12f;
                    var colorOverLifetime = system.colorOverLifetime;
                    colorOverLifetime.enabled = true;
                    Gradient gradient = new Gradient();
                    gradient.SetKeys(new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.62f, 0.86f, 1f, 0f), 0f),
                        new GradientColorKey(new Color(0.62f, 0.86f, 1f, 1f), 0.15f),
                        new GradientColorKey(new Color(0.62f, 0.86f, 1f, 0f), 1f),
                    }, new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 1f),
                    });
                    colorOverLifetime.color = gradient;
                    // Each instance draws its own spark pattern.
                    system.randomSeed = (uint)(GetInstanceID() + i);
                    // Clearing drops any particles emitted under the old settings; the true
                    // arguments apply Clear and Play to child systems as well.
                    system.Clear(true);
                    system.Play(true);
                }
            }
            catch (Exception ex)
            {
                ObeliskLog.Info("[ValheimWeaponClasses] spark driver failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Fades the light out when the local player (or camera) is far away and back in when near.
    /// </summary>
    internal sealed class CrackLightFade : MonoBehaviour
    {
        /// <summary>
        /// Compared against sqrMagnitude in IsNear, so 40 units is tested as 1600.
        /// </summary>
        private const float Distance = 40f;
        private const float CheckEvery = 1f;

        private Light _light;
        private float _baseRange;
        private float _nextCheck;
        private bool _near = true;
        /// <summary>
        /// Marks that the first distance check has run; only that check snaps the light straight
        /// off, while later far results fade it.
        /// </summary>
        private bool _checked;

        private void Awake()
        {
            _light = GetComponent<Light>();
            if (_light != null)
            {
                _baseRange = _light.range;
            }
        }

        private void Update()
        {
            // A light with no positive starting range is left alone, since both fade rates are
            // scaled by that range.
            if (_light == null || _baseRange <= 0f)
            {
                return;
            }
            // Distance is sampled at most once per CheckEvery seconds; the fade itself still
            // advances every frame using the last result.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckEvery;
                _near = IsNear();
                if (!_checked)
                {
                    _checked = true;
                    if (!_near)
                    {
                        _light.range = 0f;
                        _light.enabled = false;
                        return; // Starts dark when far away; nothing to fade.
                    }
                }
            }
            if (_near)
            {
                if (!_light.enabled || _light.range < _baseRange)
                {
                    _light.enabled = true;
                    // Range grows by the full base range per second, so a fade from zero takes
                    // about one second; with base 8 at 60 fps it adds about 0.13 per frame, capped
                    // at 8.
                    _light.range = Mathf.Min(_baseRange, _light.range + Time.deltaTime * _baseRange);
                }
            }
            else if (_light.enabled)
            {
                // Shrinks at the same rate it grows, and the light is disabled once the range
                // reaches zero.
                _light.range = Mathf.Max(0f, _light.range - Time.deltaTime * _baseRange);
                if (_light.range <= 0f)
                {
                    _light.enabled = false;
                }
            }
        }

        private bool IsNear()
        {
            Vector3 reference;
            // Uses the player's position unless the camera is in free-fly mode, then the camera's;
            // with neither available the light counts as near.
            if (Player.m_localPlayer != null && !GameCamera.InFreeFly())
            {
                reference = Player.m_localPlayer.transform.position;
            }
            else if (GameCamera.instance != null)
            {
                reference = GameCamera.instance.transform.position;
            }
            else
            {
                return true;
            }
            return (transform.position - reference).sqrMagnitude < Distance * Distance;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ClassObeliskScenePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                ClassObeliskVisuals.OnWorldScene();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimWeaponClasses] Obelisk look at world start failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Informational logging, silent in batch mode (dedicated servers).
    /// </summary>
    internal static class ObeliskLog
    {
        internal static bool Verbose
        {
            // Batch mode covers dedicated servers, so the game's log stays quiet there.
            get { return !Application.isBatchMode; }
        }

        internal static void Info(string message)
        {
            if (Verbose)
            {
                UnityEngine.Debug.Log(message);
            }
        }
    }

}
