using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimClassObelisk.Fx;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using Color = UnityEngine.Color;
using Time = UnityEngine.Time;
using Physics = UnityEngine.Physics;
using GameObject = UnityEngine.GameObject;
using LineRenderer = UnityEngine.LineRenderer;
using Light = UnityEngine.Light;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using ParticleSystem = UnityEngine.ParticleSystem;
using ParticleSystemRenderer = UnityEngine.ParticleSystemRenderer;
using ParticleSystemShapeType = UnityEngine.ParticleSystemShapeType;
using ParticleSystemShapeMultiModeValue = UnityEngine.ParticleSystemShapeMultiModeValue;
using ParticleSystemScalingMode = UnityEngine.ParticleSystemScalingMode;
using LineTextureMode = UnityEngine.LineTextureMode;
using LineAlignment = UnityEngine.LineAlignment;
using ShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode;

namespace ValheimClassObelisk.Marks {
    using Fx = ValheimClassObelisk.Fx.Fx;

    // ---------------------------------------------------------------
    // Marks Fx. Weapons sliding back out of the bodies they struck,
    // thrown weapons flying back to the hand, the glow on a held
    // weapon, and a copy of the dropped Wood's sparkle on bodies that
    // are still to be looted.
    // ---------------------------------------------------------------
    internal static class MarksFx {

        /// <summary>
        /// A slide of 0.5 m over 0.15 s moves the copy out at about 3.3 m/s.
        /// </summary>
        public const float RipSlideMetres = 0.5f;
        public const float RipSlideSeconds = 0.15f;
        public const float RipBleedSeconds = 3f;

        /// <summary>The item whose drop sparkle a looted body keeps shining.</summary>
        private const string SparkleItem = "Wood";
        /// <summary>The footprint assumed for the sparkle when its shape
        /// gives none to measure.</summary>
        private const float SparkleItemSize = 0.3f;
        /// <summary>Cap on how many times the sparkle is scaled up to
        /// cover a body.</summary>
        private const float MostSpread = 6f;
        /// <summary>Cap on how many times the emission and the particle
        /// ceiling are multiplied for a larger body.</summary>
        private const float MostThicker = 8f;
        /// <summary>How much larger each sparkle particle is on a body.</summary>
        private const float BodySparkleSize = 1.4f;
        /// <summary>Lights a copy may carry. The sparkle is dozens of
        /// particles; one light per particle destroys the frame rate.</summary>
        private const int MostSparkleLights = 3;
        /// <summary>How far one of those lights reaches over the body.</summary>
        private const float SparkleLightRange = 1.2f;
        /// <summary>How bright one of those lights shines.</summary>
        private const float SparkleLightIntensity = 0.25f;
        /// <summary>Colour of those lights, a warm white.</summary>
        private static readonly Color SparkleLightColour = new Color(1f, 0.95f, 0.85f);

        private static GameObject _sparkle;
        private static Light _sparkleLight;
        /// <summary>
        /// Once set, this stops any further attempt to build the sparkle.
        /// </summary>
        private static bool _sparkleMissing;

        /// <summary>How long a thrown weapon takes to fly back to the hand.</summary>
        public const float FlightSeconds = 0.4f;

        /// <summary>
        /// A weapon coming out of a body: a copy slides back out along the
        /// strike, and the wound bleeds. Sent over the network when it can
        /// be; otherwise played here.
        /// </summary>
        public static void Rip(Character target, Vector3 point, Vector3 direction,
                               float hole, int projectile, int item) {
            // After a successful send this call plays nothing itself.
            if (target != null && FxNet.Send(new FxMsg {
                    Id = FxId.Rip, Z1 = FxNet.IdOf(target), A = point, B = direction,
                    F1 = hole, I1 = projectile, I2 = item })) {
                return;
            }
            // A near-zero direction cannot be normalised and would give LookRotation nothing to
            // face.
            if (target == null || !Fx.Enabled || direction.sqrMagnitude < 1e-6f) {
                return;
            }
            direction.Normalize();
            LodgedWeapons lodged = LodgedWeapons.Of(target);
            if (lodged != null) {
                lodged.Refresh();
            }

            // Back off the withdrawal first, so the mouth finds the surface.
            Vector3 outside = point - direction * 0.3f;
            BodyAnchors.Anchor anchor;
            // Without a bone there is no copy to slide out, but the wound still bleeds below.
            if (BodyAnchors.Strike(target, outside, direction, out anchor) && anchor.Bone != null) {
                GameObject held = StuckProjectiles.Build(
                    target, anchor.Bone, BodyAnchors.Point(anchor), direction,
                    anchor.Through, projectile, item, true, 0, 1f);
                if (held != null) {
                    // The copy slides back out the way it went in.
                    held.AddComponent<RipSlide>().Go(-direction, RipSlideMetres, RipSlideSeconds);
                }
            }

            BloodLook blood = Blood.Of(target);
            if (!blood.Bleeds) {
                return;
            }

            // A living target keeps bleeding from the wound.
            if (!target.IsDead()) {
                BodyStatusFx.Bleed(target, RipBleedSeconds, 1, false, hole, outside, direction);
            }
            // A brief jet of blood out of the wound, set just off its mouth.
            Vector3 spurt = point - direction * 0.05f;
            GameObject fxRoot = Fx.Root("rip", spurt, 1.2f, null, false);
            if (fxRoot == null) return;
            // The spurt's forward cone points back out of the wound, against the strike.
            fxRoot.transform.rotation = Quaternion.LookRotation(-direction);
            Fx.Layer(fxRoot, new FxSpec {
                Name = "spurt", Texture = "fx_drop", Additive = false,
                Burst = 16, LifeMin = 0.35f, LifeMax = 0.6f,
                SpeedMin = 1.6f, SpeedMax = 4.2f, SizeMin = 0.03f, SizeMax = 0.07f,
                RotationMin = 0f, RotationMax = 0f,
                ColorA = blood.Bright, ColorB = blood.Dark, Gravity = 1.6f,
                Shape = FxShape.ConeForward, ConeAngle = 20f, ShapeRadius = 0.03f,
                OverLife = Fx.FadeInOut(0.05f, 0.8f), Intensity = 1.5f,
            });
            // A mist just off the mouth, fast enough to read as movement
            // rather than a cloud pooling.
            Fx.Layer(fxRoot, new FxSpec {
                Name = "mist", Texture = "fx_glow", Additive = false,
                Burst = 6, LifeMin = 0.25f, LifeMax = 0.45f,
                SpeedMin = 0.3f, SpeedMax = 1.1f, SizeMin = 0.08f, SizeMax = 0.16f,
                ColorA = blood.Bright, ColorB = blood.Dark,
                Shape = FxShape.ConeForward, ConeAngle = 35f, ShapeRadius = 0.04f,
                Drag = 2f, OverLife = Fx.FadeInOut(0.1f, 0.5f), Intensity = 0.9f,
            });
        }

        /// <summary>
        /// A gold glow that follows a held thrown weapon: a flickering light,
        /// a soft halo and motes rising from it.
        /// </summary>
        public static GameObject Glow(Transform on, Vector3 offset) {
            if (on == null || !Fx.Enabled) {
                return null;
            }
            GameObject glow = Fx.Root("thrown_glow", on.position + offset, 0f, on, true);
            if (glow == null) {
                return null;
            }
            FxFlickerLight.Add(glow, Pal.GoldStorm, 3f, 1.2f, 0.2f);
            Fx.Layer(glow, new FxSpec {
                Name = "halo", Texture = "fx_glow", Burst = 1, Rate = 1.1f, Duration = 1f, Loop = true,
                LifeMin = 1.6f, LifeMax = 2f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.55f, SizeMax = 0.7f, RotationMin = 0f, RotationMax = 0f,
                ColorA = Pal.GoldStorm, ColorB = Pal.GoldStorm,
                Shape = FxShape.Point, OverLife = Fx.FadeInOut(0.4f, 0.6f), Intensity = 0.45f,
            });
            Fx.Layer(glow, new FxSpec {
                Name = "motes", Texture = "fx_glow", Burst = 0, Rate = 7f, Duration = 1f, Loop = true,
                LifeMin = 0.9f, LifeMax = 1.5f, SpeedMin = 0.02f, SpeedMax = 0.12f,
                SizeMin = 0.03f, SizeMax = 0.06f,
                ColorA = Pal.GoldStormCore, ColorB = Pal.GoldStorm,
                Linear = new Vector3(0f, 0.4f, 0f),
                Shape = FxShape.Sphere, ShapeRadius = 0.25f, Intensity = 1.2f,
            });
            return glow;
        }

        /// <summary>
        /// A copy of the dropped Wood's sparkle over a body still to be
        /// looted, spread and thickened to cover the given radius.
        /// </summary>
        public static GameObject LootGlow(Vector3 at, float radius) {
            GameObject template = Fx.Enabled ? SparkleTemplate() : null;
            if (template == null) {
                return null;
            }
            // The copy is made at the root, outside the inactive holder, so it plays.
            GameObject copy = Object.Instantiate(template, at, Quaternion.identity);
            copy.name = "ClassFx_loot_sparkle";
            ParticleSystem sparkle = copy.GetComponent<ParticleSystem>();
            if (sparkle == null) {
                Object.Destroy(copy);
                return null;
            }
            // The number of body radii the sparkle's own footprint must stretch to cover. For
            // example, radius 1.2 over a 0.3 footprint gives 4. It is never shrunk below 1 and
            // never spread more than 6 times.
            float spread = Mathf.Clamp(radius / SparkleSize(sparkle), 1f, MostSpread);
            // Covered area grows as the square of the spread, so emission grows with it to keep
            // the density. Spread 4 would give 16, but the cap holds it to 8.
            float thicker = Mathf.Clamp(spread * spread, 1f, MostThicker);
            ParticleSystem.MainModule main = sparkle.main;
            // With Shape scaling the transform scale at the end widens the emitter shape only, not
            // each particle.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startSizeMultiplier *= BodySparkleSize;
            // For example, a ceiling of 40 at thickness 8 becomes 320. It is rounded up so it
            // never drops to zero.
            main.maxParticles = Mathf.CeilToInt(main.maxParticles * thicker);
            // The light exists only once the template was fully built. Without it the copy simply
            // has no lights.
            if (_sparkleLight != null) {
                // Ready, but off until SparkleLight turns them on.
                ParticleSystem.LightsModule lights = sparkle.lights;
                lights.light = _sparkleLight;
                lights.ratio = 1f;
                lights.maxLights = MostSparkleLights;
                lights.useParticleColor = true;
                lights.alphaAffectsIntensity = true;
                lights.sizeAffectsRange = false;
                lights.enabled = false;
            }
            ParticleSystem.EmissionModule emission = sparkle.emission;
            emission.rateOverTimeMultiplier *= thicker;
            copy.transform.localScale = Vector3.one * spread;
            return copy;
        }

        /// <summary>Turns the lights of a loot sparkle on or off.</summary>
        public static void SparkleLight(ParticleSystem sparkle, bool on) {
            if (sparkle == null || _sparkleLight == null) {
                return;
            }
            ParticleSystem.LightsModule lights = sparkle.lights;
            lights.enabled = on;
        }

        /// <summary>A one-line account of the sparkle template, for diagnostics.</summary>
        public static string DescribeSparkle() {
            // This builds the template on the first call if it is not built yet.
            GameObject template = SparkleTemplate();
            ParticleSystem sparkle = template != null ? template.GetComponent<ParticleSystem>() : null;
            if (sparkle == null) {
                return "no sparkle (Wood)";
            }
            ParticleSystem.MainModule main = sparkle.main;
            ParticleSystem.ShapeModule shape = sparkle.shape;
            ParticleSystemRenderer renderer = template.GetComponent<ParticleSystemRenderer>();
            string material = renderer != null && renderer.sharedMaterial != null
                ? renderer.sharedMaterial.name + "/" + renderer.sharedMaterial.shader.name
                : "none";
            string shapeText = shape.enabled
                ? shape.shapeType.ToString() + " r " + shape.radius.ToString() + " scale " + shape.scale.ToString()
                : "off";
            string parts = string.Join(",", Array.ConvertAll(template.GetComponents<Component>(),
                part => part.GetType().Name));
            return "life " + main.startLifetime.constant.ToString() + "/" + main.startLifetime.constantMax.ToString()
                + " size " + main.startSize.constant.ToString() + "/" + main.startSize.constantMax.ToString()
                + " max " + main.maxParticles.ToString()
                + " space " + main.simulationSpace.ToString()
                + " scaling " + main.scalingMode.ToString()
                + " rate " + sparkle.emission.rateOverTimeMultiplier.ToString()
                + " shape " + shapeText
                + " covers " + SparkleSize(sparkle).ToString()
                + " material " + material
                + " parts " + parts;
        }

        /// <summary>
        /// The Wood drop's particle system stripped of everything else and
        /// kept on an inactive holder, made once and copied for each body.
        /// </summary>
        private static GameObject SparkleTemplate() {
            // The template is built once and reused. After a failure it is never tried again.
            if (_sparkle != null || _sparkleMissing) {
                return _sparkle;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(SparkleItem) : null;
            // ObjectDB may not be ready yet. This return does not mark the sparkle missing, so a
            // later call tries again.
            if (prefab == null) {
                return null;
            }
            if (prefab.GetComponent<ParticleSystem>() == null) {
                return SparkleFailed("the dropped Wood has no sparkle", null);
            }
            GameObject holder = new GameObject("vwc_sparkle_hold");
            // The holder is made inactive before anything is copied under it, so no script on the
            // copy wakes while it is being stripped. It also keeps the template itself from
            // playing.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            try {
                GameObject copy = Object.Instantiate(prefab, holder.transform);
                copy.name = "vwc_loot_sparkle";
                StripToSparkle(copy);
                // Three parts are left: the transform, the particle system and its renderer.
                // Anything else means the strip failed to remove a part.
                if (copy.GetComponents<Component>().Length != 3) {
                    return SparkleFailed("the dropped Wood kept more than its sparkle", holder);
                }
                // A shape that emits from the item's own mesh has nothing to
                // emit from once the mesh is gone.
                ParticleSystem.ShapeModule shape = copy.GetComponent<ParticleSystem>().shape;
                if (shape.shapeType == ParticleSystemShapeType.MeshRenderer
                    || shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer) {
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = SparkleItemSize;
                }
                GameObject lightObject = new GameObject("vwc_sparkle_light");
                lightObject.transform.SetParent(holder.transform, false);
                _sparkleLight = lightObject.AddComponent<Light>();
                _sparkleLight.type = LightType.Point;
                _sparkleLight.color = SparkleLightColour;
                _sparkleLight.range = SparkleLightRange;
                _sparkleLight.intensity = SparkleLightIntensity;
                _sparkleLight.shadows = LightShadows.None;
                // The template is stored only after every step has succeeded. A half-built copy is
                // never cached.
                _sparkle = copy;
                return _sparkle;
            } catch (Exception e) {
                // Any failure discards the holder along with the partial copy and its light.
                return SparkleFailed("copying the sparkle of the dropped Wood failed: " + e.Message, holder);
            }
        }

        /// <summary>
        /// Leaves the copy with only its transform, particle system and
        /// particle renderer.
        /// </summary>
        private static void StripToSparkle(GameObject copy) {
            // Children are removed from the end so the indices of the remaining ones stay valid.
            for (int i = copy.transform.childCount - 1; i >= 0; i--) {
                Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
            }
            // The network view goes last, once nothing depends on it.
            foreach (MonoBehaviour behaviour in copy.GetComponents<MonoBehaviour>()) {
                if (!(behaviour is ZNetView)) {
                    // DestroyImmediate is used so the count check after the strip sees the parts
                    // already gone.
                    Object.DestroyImmediate(behaviour);
                }
            }
            foreach (ZNetView view in copy.GetComponents<ZNetView>()) {
                Object.DestroyImmediate(view);
            }
            foreach (Renderer renderer in copy.GetComponents<Renderer>()) {
                if (!(renderer is ParticleSystemRenderer)) {
                    Object.DestroyImmediate(renderer);
                }
            }
            // This catches whatever is left, such as colliders or bodies, keeping only the three
            // parts that draw the sparkle.
            foreach (Component part in copy.GetComponents<Component>()) {
                if (!(part is Transform) && !(part is ParticleSystem) && !(part is ParticleSystemRenderer)) {
                    Object.DestroyImmediate(part);
                }
            }
        }

        private static GameObject SparkleFailed(string why, GameObject holder) {
            if (holder != null) {
                Object.Destroy(holder);
            }
            // Marked missing so the warning is logged once and the copy is not retried for every
            // body.
            _sparkleMissing = true;
            Logger.LogWarning("[Marks] " + why + "; unlooted bodies show no sparkle");
            return null;
        }

        /// <summary>The radius the sparkle covers at its own scale.</summary>
        private static float SparkleSize(ParticleSystem sparkle) {
            ParticleSystem.ShapeModule shape = sparkle.shape;
            if (!shape.enabled) {
                return SparkleItemSize;
            }
            switch (shape.shapeType) {
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                    // A box's half-width in the horizontal plane stands for its radius. The 0.05
                    // floor keeps the spread division finite.
                    return Mathf.Max(0.05f, Mathf.Max(shape.scale.x, shape.scale.z) * 0.5f);
                case ParticleSystemShapeType.Mesh:
                case ParticleSystemShapeType.Sprite:
                case ParticleSystemShapeType.SpriteRenderer:
                    // These shapes give no radius to measure, so the assumed item footprint is
                    // used.
                    return SparkleItemSize;
                default:
                    // The radius is scaled by the larger horizontal axis. For example, radius 0.2
                    // at scale 1.5 covers 0.3.
                    return Mathf.Max(0.05f, shape.radius * Mathf.Max(shape.scale.x, shape.scale.z));
            }
        }

        /// <summary>
        /// A chain from the thrower's hand to a point, for the given time.
        /// </summary>
        public static void Tether(Player thrower, Vector3 to, float seconds) {
            if (thrower != null && FxNet.Send(new FxMsg {
                    Id = FxId.RecallTether, Z1 = FxNet.IdOf(thrower), A = to, F1 = seconds })) {
                return;
            }
            if (thrower != null) {
                RecallChain.Between(Fxh.Hand(thrower, true), null, to, seconds);
            }
        }

        /// <summary>
        /// Flights waiting to be caught: where each started, and what to
        /// run when it lands.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, Action>> Waiting =
            new List<KeyValuePair<Vector3, Action>>();

        /// <summary>
        /// A thrown weapon flying from its tip back to a player's hand. When
        /// it lands, <paramref name="caught"/> runs. Sent over the network
        /// when it can be; a copy arriving for the local player takes over
        /// the landing of the waiting flight that started at the same tip.
        /// </summary>
        public static void Flight(Vector3 tip, Vector3 direction, Player to, int projectile, int item,
                                  Action caught = null) {
            // Only the side that owns the catch passes an action. The flight is queued before
            // sending, so a copy that arrives for the local player during the send finds it here
            // and takes over its landing.
            if (caught != null) {
                var waiting = new KeyValuePair<Vector3, Action>(tip, caught);
                Waiting.Add(waiting);
                if (to != null) {
                    if (FxNet.Send(new FxMsg {
                            Id = FxId.ThrownFlight, A = tip, B = direction, Z1 = FxNet.IdOf(to),
                            I1 = projectile, I2 = item })) {
                        // Land it now, unless an arriving copy already took it.
                        if (Waiting.Remove(waiting)) caught();
                        // After a successful send nothing plays here; the flight shown comes from
                        // the message.
                        return;
                    }
                }
                // The send failed or there is no player to fly to. The flight leaves the queue and
                // plays here, still holding its catch.
                Waiting.Remove(waiting);
            } else if (to != null && to == Player.m_localPlayer) {
                // A copy for the local player: take over the landing of the
                // waiting flight that started at the same tip.
                for (int i = 0; i < Waiting.Count; i++) {
                    // A copy counts as the same flight when its tip lies within 0.1 m of a waiting
                    // one (0.01 is that distance squared). The first match takes the landing and
                    // is removed, so one catch never runs twice.
                    if ((Waiting[i].Key - tip).sqrMagnitude < 0.01f) {
                        caught = Waiting[i].Value;
                        Waiting.RemoveAt(i);
                        break;
                    }
                }
            }
            // With nothing to show, the catch runs at once so the weapon is never lost. A zero
            // direction is caught here before Normalize and LookRotation see it.
            if (to == null || !Fx.Enabled || direction.sqrMagnitude <= 1e-6f) {
                if (caught != null) {
                    caught();
                }
                return;
            }
            float length;
            GameObject weapon = StuckProjectiles.BuildFree(projectile, item, tip, direction, out length, 1f, false);
            // Without a copy to fly there is nothing to carry, so the catch runs now.
            if (weapon == null) {
                if (caught != null) {
                    caught();
                }
                return;
            }
            direction.Normalize();
            GameObject path = new GameObject("ClassFx_thrown_flight");
            // The path sits at the middle of the weapon, half its length back from the tip, so it
            // turns about its centre. The chain then hangs off the back end at -length/2.
            path.transform.position = tip - direction * (length * 0.5f);
            path.transform.rotation = Quaternion.LookRotation(direction);
            weapon.transform.SetParent(path.transform, true);
            // A gold trail the weapon leaves behind as it flies back.
            Fx.Layer(path, new FxSpec {
                Name = "trail", Texture = "fx_glow", Burst = 0, Rate = 45f, Duration = FlightSeconds,
                LifeMin = 0.18f, LifeMax = 0.3f, SpeedMin = 0f, SpeedMax = 0.1f,
                SizeMin = 0.03f, SizeMax = 0.06f,
                ColorA = Pal.GoldStormCore, ColorB = Pal.GoldStorm,
                Shape = FxShape.Sphere, ShapeRadius = 0.05f,
                Intensity = 0.8f,
            });
            // The path carries the weapon and its trail back to the hand.
            path.AddComponent<ThrownFlight>().Go(to, FlightSeconds, length, caught);
        }

        /// <summary>A small gold flash and sparks where a weapon is caught.</summary>
        internal static void CatchFlash(Vector3 at) {
            GameObject flash = Fx.Root("spear_caught", at, 0.8f, null, false);
            if (flash != null) {
                Fxh.Pop(flash, Pal.GoldStorm, 0.45f, 0.15f, 1.3f, "fx_glow");
                Fxh.Sparks(flash, Pal.GoldStormCore, Pal.GoldStorm, 6, 1f, 2.2f, 0.25f, 0.03f,
                    FxShape.Sphere, 0.05f, 0.6f, 30f);
            }
        }
    }

    /// <summary>
    /// Flies its object from where it starts along an arc back into the
    /// player's hand, with a chain to the hand on the way, then flashes and
    /// runs the catch.
    /// </summary>
    internal sealed class ThrownFlight : MonoBehaviour {
        private Player _to;
        private Transform _hand;
        private Vector3 _from;
        private Quaternion _fromPose;
        private float _start;
        private float _seconds;
        private float _arc;
        private Action _caught;
        private bool _done;

        public void Go(Player to, float seconds, float length, Action caught) {
            _to = to;
            _hand = Fxh.Hand(to, true);
            _from = transform.position;
            _fromPose = transform.rotation;
            _start = Time.time;
            // The floor keeps the phase division in Update from dividing by zero.
            _seconds = Mathf.Max(0.05f, seconds);
            _caught = caught;
            // The arc height grows with distance: half a metre plus 5% of the way. For example, 10
            // m gives 1 m. It is held between 0.5 m and 2 m.
            _arc = Mathf.Clamp(0.5f + Vector3.Distance(_from, Target()) * 0.05f, 0.5f, 2f);
            // The chain ends at -length/2 along the path's own forward axis, which is the back end
            // of the weapon. It lasts 0.05 s past the flight so it is still there at the catch.
            RecallChain.Between(_hand, transform,
                new Vector3(0f, 0f, -length * 0.5f), _seconds + 0.05f);
        }

        private Vector3 Target() {
            return _hand != null ? _hand.position
                : _to != null ? _to.GetCenterPoint() : _from;
        }

        private void Update() {
            if (_done) {
                return;
            }
            // If the player is gone, the flight still ends with its catch.
            if (_to == null) {
                Finish();
                return;
            }
            float phase = Mathf.Clamp01((Time.time - _start) / _seconds);
            // Smoothstep: the weapon starts and lands slowly and is fastest midway.
            float eased = phase * phase * (3f - 2f * phase);
            Vector3 target = Target();
            // A sine hump of height along the way, so the weapon rises
            // and falls onto the hand
            Vector3 at = Vector3.Lerp(_from, target, eased) + Vector3.up * (Mathf.Sin(eased * Mathf.PI) * _arc);
            Vector3 direction = at - target;
            if (direction.sqrMagnitude > 1e-4f) {
                // From its starting pose, turning to lie along the line
                // to the hand
                transform.rotation = Quaternion.Slerp(
                    _fromPose, Quaternion.LookRotation(direction.normalized), Mathf.Clamp01(phase * 3f));
            }
            transform.position = at;
            if (phase >= 1f) {
                // A flash of gold where it meets the hand
                MarksFx.CatchFlash(target);
                Finish();
            }
        }

        private void Finish() {
            _done = true;
            // _caught is cleared before it runs, so a call back into Finish cannot run the catch a
            // second time.
            Action caught = _caught;
            _caught = null;
            if (caught != null) {
                caught();
            }
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Two flickering gold strands from the hand to a fixed point, or to
    /// a point on a moving end, fading out as their time runs out.
    /// </summary>
    internal sealed class RecallChain : MonoBehaviour {
        /// <summary>Widths of the two strands.</summary>
        private static readonly float[] Widths = { 0.06f, 0.03f };

        private const int Segments = 14;

        /// <summary>How often the strands take new bows.</summary>
        private const float KinkEvery = 0.045f;

        /// <summary>How long the strands take to fade at the end.</summary>
        private const float FadeSeconds = 0.1f;

        private readonly LineRenderer[] _strands = new LineRenderer[2];
        private readonly Vector2[][] _kinks = { new Vector2[Segments + 1], new Vector2[Segments + 1] };
        private readonly Vector3[] _positions = new Vector3[Segments + 1];
        private Transform _hand;
        private Transform _end;
        private bool _follows;
        private Vector3 _endAt;
        private float _until;
        private float _nextKink;

        /// <summary>
        /// The chain from the hand to <paramref name="endAt"/>: in the end's
        /// own space when an end is given, else a fixed point in the world.
        /// It ends when the hand or the end goes, or when the time runs out.
        /// </summary>
        public static RecallChain Between(Transform hand, Transform end, Vector3 endAt, float seconds) {
            if (hand == null || !Fx.Enabled) {
                return null;
            }
            Material mat = FxAssets.Mat("fx_beam", true, 1.6f);
            if (mat == null) {
                return null;
            }
            GameObject go = Fx.Root("recall_chain", hand.position, 0f, null, true);
            if (go == null) {
                return null;
            }
            // A floor on the time, so the fade has a span to run over.
            seconds = Mathf.Max(0.05f, seconds);
            RecallChain chain = go.AddComponent<RecallChain>();
            chain._hand = hand;
            chain._end = end;
            // This records that an end was given, so a destroyed end stops the chain instead of
            // being read as a fixed world point.
            chain._follows = end != null;
            chain._endAt = endAt;
            chain._until = Time.time + seconds;
            for (int i = 0; i < chain._strands.Length; i++) {
                GameObject strand = new GameObject("strand" + i);
                strand.transform.SetParent(go.transform, false);
                LineRenderer line = strand.AddComponent<LineRenderer>();
                line.sharedMaterial = mat;
                line.textureMode = LineTextureMode.Stretch;
                line.useWorldSpace = true;
                line.numCornerVertices = 0;
                line.numCapVertices = 0;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.alignment = LineAlignment.View;
                line.positionCount = Segments + 1;
                line.widthMultiplier = Widths[i];
                chain._strands[i] = line;
            }
            // The grip outlives the chain by 0.3 s so sparks emitted at the end can finish their
            // life.
            GameObject grip = Fx.Root("recall_grip", hand.position, seconds + 0.3f, hand, true);
            if (grip != null) {
                Fx.Layer(grip, new FxSpec {
                    Name = "grip_sparks", Texture = "fx_glow",
                    Burst = 3, Rate = 26f, Duration = seconds,
                    LifeMin = 0.1f, LifeMax = 0.22f, SpeedMin = 0.4f, SpeedMax = 1.6f,
                    SizeMin = 0.015f, SizeMax = 0.035f,
                    ColorA = Pal.GoldStormCore, ColorB = Pal.GoldStorm,
                    Shape = FxShape.Sphere, ShapeRadius = 0.05f, Intensity = 1.4f});
            }
            // Bows are set and the strands drawn at once, so the first frame does not show every
            // point at the origin.
            chain.Kink();
            chain.Draw();
            return chain;
        }

        /// <summary>
        /// New random bows for the strands: a sine pins each strand's bow
        /// to zero at both ends, so the strands start and finish on one line.
        /// </summary>
        private void Kink() {
            _nextKink = Time.time + KinkEvery;
            for (int k = 0; k < _kinks.Length; k++) {
                for (int i = 0; i <= Segments; i++) {
                    float sine = Mathf.Sin(i / (float)Segments * Mathf.PI);
                    // Sideways bows reach ±1 and vertical bows only ±0.6, so the strands swing
                    // more across than up and down.
                    _kinks[k][i] = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f) * 0.6f) * sine;
                }
            }
        }

        private void LateUpdate() {
            if (_hand == null || (_follows && _end == null) || Time.time >= _until) {
                Destroy(gameObject);
                return;
            }
            if (Time.time >= _nextKink) {
                Kink();
            }
            Draw();
        }

        private void Draw() {
            Vector3 from = _hand.position;
            Vector3 to = _follows ? _end.TransformPoint(_endAt) : _endAt;
            Vector3 span = to - from;
            float metres = span.magnitude;
            // When the hand and the end coincide, the points of the last frame are kept.
            if (metres < 1e-3f) {
                return;
            }
            Vector3 along = span / metres;
            Vector3 right = Vector3.Cross(along, Vector3.up);
            // A span pointing almost straight up or down gives no usable cross with up, so world
            // right is used instead.
            if (right.sqrMagnitude < 0.01f) {
                right = Vector3.right;
            }
            right.Normalize();
            Vector3 up = Vector3.Cross(along, right);
            // The bow is 5% of the length, held between 0.04 m and 0.3 m. For example, a 4 m chain
            // bows by up to 0.2 m.
            float sag = Mathf.Clamp(metres * 0.05f, 0.04f, 0.3f);
            // The alpha stays at 1 until the last 0.1 s, then falls linearly to 0.
            float fade = Mathf.Clamp01((_until - Time.time) / FadeSeconds);
            for (int k = 0; k < _strands.Length; k++) {
                LineRenderer line = _strands[k];
                Vector2[] kink = _kinks[k];
                for (int i = 0; i <= Segments; i++) {
                    Vector2 bow = kink[i];
                    float reach = i / (float)Segments;
                    _positions[i] = Vector3.Lerp(from, to, reach)
                        + (right * bow.x + up * bow.y) * sag;
                }
                line.SetPositions(_positions);
                Color c = k == 0 ? Pal.GoldStormCore : Pal.GoldStorm;
                line.startColor = new Color(c.r, c.g, c.b, fade);
                line.endColor = new Color(c.r, c.g, c.b, fade * 0.85f);
            }
        }
    }

    /// <summary>
    /// Slides its object along a direction at an even pace for the given
    /// time, then removes it.
    /// </summary>
    internal sealed class RipSlide : MonoBehaviour {
        private Vector3 _step;
        private float _until;

        public void Go(Vector3 along, float metres, float seconds) {
            seconds = Mathf.Max(0.01f, seconds);
            // An even speed of metres over seconds. For the rip, 0.5 m over 0.15 s is about 3.3
            // m/s.
            _step = along.normalized * (metres / seconds);
            _until = Time.time + seconds;
        }

        private void Update() {
            // The object moves before the time check, so the last frame still moves it.
            transform.position += _step * Time.deltaTime;
            if (Time.time >= _until) {
                Destroy(gameObject);
            }
        }
    }
}
