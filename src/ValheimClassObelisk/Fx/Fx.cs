/*
 * Builds and throttles client-side visual effects in Unity. Fx gates spawning through Allow,
 * creates a self-destroying root with Root, then hangs particle layers (Layer, GroundRing) and
 * fading lights (Flash) under it. Layer turns an FxSpec into a configured ParticleSystem, taking
 * its material from FxAssets and its colour and size curves from static caches shared by every
 * caller. FxLightFader animates each light from Flash and removes its host when done. FxAttachment
 * keeps one tracked effect per character and kind in a static table: callers try Refresh first and
 * call Create on a fresh root only when it returns null, and the attachment ends itself when its
 * time runs out, the character dies or a watched status disappears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Shared helpers for building the addon's effects: effect roots, particle layers, ground rings,
    /// cached gradients and curves, and short point lights. Spawning is limited to the local client,
    /// to a distance from the camera and to a small budget per time window.
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// With a 0.25 s window this caps each pool at 28 spawns per window, about 112 per second.
        /// </summary>
        private const int BudgetPerWindow = 28;
        private const float BudgetWindow = 0.25f;
        /// <summary>
        /// Compared squared in Allow, so the real test is a squared distance above 4900.
        /// </summary>
        private const float CullDistance = 70f;

        /// <summary>
        /// Start time and count of the current normal budget window; reset lazily by Allow rather
        /// than on a timer.
        /// </summary>
        private static float _windowStart;
        private static int _windowCount;

        /// <summary>
        /// A second, independent window for ambient effects, so a flood of ambient calls cannot use
        /// up the normal count.
        /// </summary>
        private static float _ambientWindowStart;
        private static int _ambientWindowCount;

        public static bool Enabled => Player.m_localPlayer != null && FxAssets.Ready;

        /// <summary>
        /// -1 marks "not yet looked up"; the mask is built on first use and then reused.
        /// </summary>
        private static int _groundMask = -1;

        /// <summary>Terrain and buildings only, used to place effects on the ground.</summary>
        public static int GroundMask
        {
            get
            {
                if (_groundMask == -1)
                {
                    _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return _groundMask;
            }
        }

        /// <summary>Ray-cast a point down for the surface (1 unit above down to 5 below). Returns the original point if nothing is hit.</summary>
        public static Vector3 Ground(Vector3 position)
        {
            // The ray starts 1 unit above the point and travels 6, so it finds surfaces from 1
            // above down to 5 below; trigger colliders are skipped.
            if (Physics.Raycast(position + Vector3.up * 1.0f, Vector3.down, out RaycastHit hit, 6f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                // The hit is lifted 0.04 so flat effects such as ground rings sit just above the
                // surface rather than inside it.
                return hit.point + Vector3.up * 0.04f;
            }
            return position;
        }

        /// <summary>
        /// Whether an effect at this point may spawn: there must be a local player, the point must lie
        /// within the cull distance of the camera, and the budget for the current window must not be spent.
        /// Ambient effects spend a separate allowance so they cannot starve the others.
        /// </summary>
        public static bool Allow(Vector3 position, bool ambient = false)
        {
            // Without a local player or loaded assets nothing spawns, and the camera fallback
            // below relies on the local player existing.
            if (!Enabled)
            {
                return false;
            }

            Camera cam = Camera.main;
            // Distance is measured from the main camera, or from the local player when no main
            // camera is tagged.
            Vector3 view = cam != null ? cam.transform.position : Player.m_localPlayer.transform.position;
            if ((position - view).sqrMagnitude > CullDistance * CullDistance)
            {
                return false;
            }

            if (ambient)
            {
                // Unscaled time keeps the window length real-time even when game time is slowed or
                // paused.
                if (Time.unscaledTime - _ambientWindowStart > BudgetWindow)
                {
                    _ambientWindowStart = Time.unscaledTime;
                    _ambientWindowCount = 0;
                }

                // The count grows before the test, so within one window calls 1 to 28 pass and the
                // 29th and later fail until the window rolls over.
                return ++_ambientWindowCount <= BudgetPerWindow;
            }

            // Same windowing as the ambient branch, on the normal counters.
            if (Time.unscaledTime - _windowStart > BudgetWindow)
            {
                _windowStart = Time.unscaledTime;
                _windowCount = 0;
            }

            return ++_windowCount <= BudgetPerWindow;
        }

        /// <summary>Creates an object that self-destroys after a lifetime; optionally parented to a transform so it follows it.</summary>
        public static GameObject Root(string name, Vector3 position, float lifeSeconds = 1f, Transform parent = null, bool force = false)
        {
            // With force the distance and budget checks are skipped, but a local player and loaded
            // assets are still required; a null return means nothing was created and callers must
            // check for it.
            if (!(force ? Enabled : Allow(position)))
            {
                return null;
            }

            var obj = new GameObject("ClassFx_" + name);
            if (parent != null)
            {
                // Parenting with worldPositionStays false and then setting the world position
                // places the root at the given point while it still follows the parent afterwards.
                obj.transform.SetParent(parent, false);
                obj.transform.position = position;
            }
            else
            {
                obj.transform.position = position;
            }

            // A lifetime of zero or less leaves destruction to the caller or to a parent.
            if (lifeSeconds > 0f)
            {
                Object.Destroy(obj, lifeSeconds);
            }

            return obj;
        }

        /// <summary>
        /// Turns one FxSpec into a child ParticleSystem under root and starts it. Returns null when
        /// root is null or FxAssets has no material for the texture, so a spec with a bad texture
        /// silently draws nothing.
        /// </summary>
        public static ParticleSystem Layer(GameObject root, FxSpec s)
        {
            Material mat = FxAssets.Mat(s.Texture, s.Additive, s.Intensity);
            if (root == null || mat == null)
            {
                return null;
            }

            var host = new GameObject(s.Name);
            // The host stays inactive while its modules are set, and is only activated and played
            // once configuration is complete.
            host.SetActive(false);
            host.transform.SetParent(root.transform, false);
            host.transform.localPosition = s.Offset;

            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            ParticleSystemRenderer psr = host.GetComponent<ParticleSystemRenderer>();

            var main = ps.main;
            // Looping layers get a long nominal duration; one-shot layers are floored at 0.05 s.
            main.duration = s.Loop ? 1000f : Mathf.Max(0.05f, s.Duration);
            main.loop = s.Loop;
            main.playOnAwake = true;
            main.startDelay = s.Delay;
            main.startLifetime = new ParticleSystem.MinMaxCurve(s.LifeMin, s.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(s.SpeedMin, s.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(s.SizeMin, s.SizeMax);
            // FxSpec rotations are in degrees and Unity expects radians here.
            main.startRotation = new ParticleSystem.MinMaxCurve(s.RotationMin * Mathf.Deg2Rad, s.RotationMax * Mathf.Deg2Rad);
            main.startColor = new ParticleSystem.MinMaxGradient(s.ColorA, s.ColorB);
            main.gravityModifier = s.Gravity;
            main.simulationSpace = s.World ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // When no cap is given it is estimated from the burst plus emission over the time
            // particles can be alive, plus 4 spare, never below 8. Example: Burst 10, Rate 20,
            // one-shot, Duration 1, LifeMax 2 gives 10 + ceil(20 × 3) + 4 = 74.
            main.maxParticles = s.MaxParticles > 0 ? s.MaxParticles : Mathf.Max(8, s.Burst + Mathf.CeilToInt(s.Rate * (s.Loop ? s.LifeMax + 1f : s.Duration + s.LifeMax)) + 4);
            main.stopAction = ParticleSystemStopAction.None;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = s.Rate;
            if (s.Burst > 0)
            {
                // The single-slot static array is overwritten on each call before being passed to
                // SetBursts, so no array is allocated per layer.
                OneBurst[0] = new ParticleSystem.Burst(0f, (short)s.Burst);
                emission.SetBursts(OneBurst);
            }
            else
            {
                // An explicit empty burst list clears any bursts rather than leaving defaults.
                emission.SetBursts(NoBursts);
            }

            var shape = ps.shape;
            // Point leaves the shape module off, so particles start at the host origin.
            shape.enabled = s.Shape != FxShape.Point;
            switch (s.Shape)
            {
                case FxShape.Sphere:
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = Mathf.Max(0.001f, s.ShapeRadius);
                    shape.radiusThickness = s.ShapeThickness;
                    break;
                case FxShape.Hemisphere:
                    shape.shapeType = ParticleSystemShapeType.Hemisphere;
                    shape.radius = Mathf.Max(0.001f, s.ShapeRadius);
                    shape.radiusThickness = s.ShapeThickness;
                    // Hemisphere and cone shapes open along local Z; a -90° turn about X points
                    // them upward.
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                    break;
                case FxShape.Ring:
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = Mathf.Max(0.001f, s.ShapeRadius);
                    shape.radiusThickness = s.ShapeThickness;
                    // A circle lies in the local XY plane; a 90° turn about X lays it flat on the
                    // ground.
                    shape.rotation = new Vector3(90f, 0f, 0f);
                    break;
                case FxShape.ConeUp:
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = s.ConeAngle;
                    shape.radius = Mathf.Max(0.001f, s.ShapeRadius);
                    shape.radiusThickness = s.ShapeThickness;
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                    break;
                // No rotation here, so the cone opens along the host's forward axis.
                case FxShape.ConeForward:
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = s.ConeAngle;
                    shape.radius = Mathf.Max(0.001f, s.ShapeRadius);
                    shape.radiusThickness = s.ShapeThickness;
                    break;
                case FxShape.Box:
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.scale = s.BoxSize;
                    // Box shapes get fully random directions so particles do not all leave along
                    // one axis.
                    shape.randomDirectionAmount = 1f;
                    break;
                case FxShape.BoxShell:
                    shape.shapeType = ParticleSystemShapeType.BoxShell;
                    shape.scale = s.BoxSize;
                    shape.randomDirectionAmount = 1f;
                    break;
            }

            var color = ps.colorOverLifetime;
            color.enabled = true;
            // Without OverLife every layer uses the shared fade that is fully visible from 10% to
            // 60% of its life.
            color.color = new ParticleSystem.MinMaxGradient(s.OverLife ?? FadeInOut(0.1f, 0.6f));

            if (s.SizeOverLife != null)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // The curve is used with multiplier 1, so its values are the exact fraction of
                // start size.
                size.size = new ParticleSystem.MinMaxCurve(1f, s.SizeOverLife);
            }

            // Spin is a speed in degrees per second; each particle draws a value between -Spin and
            // +Spin, so a layer spins both ways at random.
            if (Mathf.Abs(s.Spin) > 0.01f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-s.Spin * Mathf.Deg2Rad, s.Spin * Mathf.Deg2Rad);
            }

            // The velocity module is only enabled when some term is non-zero; its axes are in
            // world space whatever the simulation space.
            if (Mathf.Abs(s.OrbitalY) > 0.001f || Mathf.Abs(s.Radial) > 0.001f || s.Linear != Vector3.zero)
            {
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(s.Linear.x);
                vel.y = new ParticleSystem.MinMaxCurve(s.Linear.y);
                vel.z = new ParticleSystem.MinMaxCurve(s.Linear.z);
                vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
                vel.orbitalY = new ParticleSystem.MinMaxCurve(s.OrbitalY);
                vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
                vel.radial = new ParticleSystem.MinMaxCurve(s.Radial);
            }

            if (s.Drag > 0f)
            {
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = s.Drag;
                // A high limit keeps the speed cap itself out of play, so the module mainly
                // supplies drag.
                limit.limit = 100f;
            }

            if (s.Noise > 0f)
            {
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = s.Noise;
                noise.frequency = s.NoiseFrequency;
                noise.scrollSpeed = 0.5f;
                // NoiseCurl picks the high-quality noise mode; otherwise the cheaper low-quality
                // one is used.
                noise.quality = s.NoiseCurl ? ParticleSystemNoiseQuality.High : ParticleSystemNoiseQuality.Low;
            }

            if (s.SheetTiles > 0 || s.SheetRandomRow > 0)
            {
                var sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                // The sheet is taken as square: SheetTiles, or failing that SheetRandomRow, is
                // used for both axes, and SheetTiles wins when both are set.
                int tiles = s.SheetTiles > 0 ? s.SheetTiles : s.SheetRandomRow;
                sheet.numTilesX = tiles;
                sheet.numTilesY = tiles;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                if (s.SheetRandomRow > 0)
                {
                    // Pin each particle to one random frame of the sheet.
                    int frames = tiles * tiles;
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0f);
                    // The upper bound stays just under the frame count; with 4 tiles there are 16
                    // frames and start frames fall in 0 to 15.99.
                    sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, frames - 0.01f);
                }
                else
                {
                    // A linear 0 to 1 curve played once steps through every frame over the
                    // particle's life.
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, SheetFrameCurve);
                    sheet.cycleCount = 1;
                }
            }

            psr.renderMode = s.Render;
            if (s.Render == ParticleSystemRenderMode.Stretch)
            {
                // Length and velocity scaling only matter for stretched billboards.
                psr.lengthScale = s.LengthScale;
                psr.velocityScale = s.VelocityScale;
            }
            psr.sharedMaterial = mat;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // Caps particle size as a fraction of the screen, so close-up particles cannot fill
            // the view.
            psr.maxParticleSize = s.MaxScreenSize;
            psr.alignment = ParticleSystemRenderSpace.View;

            if (s.TrailLife > 0f)
            {
                var trails = ps.trails;
                trails.enabled = true;
                trails.mode = ParticleSystemTrailMode.PerParticle;
                trails.ratio = 1f;
                // Trail lifetime is a fraction of the particle's lifetime, hence the clamp to
                // 0..1.
                trails.lifetime = new ParticleSystem.MinMaxCurve(Mathf.Clamp01(s.TrailLife));
                trails.minVertexDistance = 0.02f;
                trails.worldSpace = true;
                // Trails outlive their particles and fade on their own instead of vanishing with
                // them.
                trails.dieWithParticles = false;
                trails.textureMode = ParticleSystemTrailTextureMode.Stretch;
                trails.sizeAffectsWidth = true;
                trails.sizeAffectsLifetime = false;
                trails.inheritParticleColor = true;
                // Width starts at TrailWidth at the head and tapers linearly to zero at the tail.
                trails.widthOverTrail = new ParticleSystem.MinMaxCurve(s.TrailWidth, TrailTaperCurve);
                psr.trailMaterial = mat;
            }

            host.SetActive(true);
            ps.Play(true);
            return ps;
        }

        /// <summary>One flat, fading ring laid on the ground, growing from a fraction of its size to full size.</summary>
        public static ParticleSystem GroundRing(GameObject root, float radius, Color colour, float life, float intensity = 1f, float delay = 0f, string texture = "fx_ring", bool additive = true, float startFraction = 0.15f)
        {
            // The supplied rings are drawn inset off the cell (0.86), so a unit quad overshoots.
            float size = radius * 2f / 0.86f;
            // A single burst particle with no speed, sized to the ring and laid flat by the
            // horizontal billboard. Example: radius 2 gives a quad of 4 / 0.86 ≈ 4.65 units that
            // shrinks to 15% by default and eases out to full size.
            return Layer(root, new FxSpec
            {
                Name = "ring",
                Texture = texture,
                Additive = additive,
                Intensity = intensity,
                Burst = 1,
                Delay = delay,
                LifeMin = life, LifeMax = life,
                SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = size, SizeMax = size,
                ColorA = colour, ColorB = colour,
                OverLife = FadeInOut(0.08f, 0.45f),
                SizeOverLife = Grow(startFraction, 1f),
                Shape = FxShape.Point,
                Render = ParticleSystemRenderMode.HorizontalBillboard,
                MaxScreenSize = 50f,
                World = true
            });
        }

        /// <summary>
        /// A cached gradient that fades in, holds and fades out, optionally tinted. Instances are shared
        /// between callers with the same arguments.
        /// </summary>
        public static Gradient FadeInOut(float fadeIn, float fadeOutStart, Color? tint = null)
        {
            // The tint is part of the cache key, so gradients differing only in tint are kept
            // apart.
            Color c = tint ?? Color.white;
            var key = (fadeIn, fadeOutStart, c);
            if (Fades.TryGetValue(key, out Gradient shared))
            {
                return shared;
            }

            shared = new Gradient();
            // The hold key is kept at least 0.001 after the fade-in key, so fadeOutStart at or
            // below fadeIn still gives keys in order. Example: (0.1, 0.6) gives alpha 0 at 0, 1
            // from 0.1 to 0.6, and 0 at 1.
            shared.SetKeys(
                new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Max(0.001f, fadeIn)), new GradientAlphaKey(1f, Mathf.Max(fadeIn + 0.001f, fadeOutStart)), new GradientAlphaKey(0f, 1f) });
            // At 256 entries the whole cache is dropped rather than evicted one by one; gradients
            // already handed out stay valid but are no longer shared.
            if (Fades.Count >= 256)
            {
                Fades.Clear();
            }

            // The returned gradient is shared, so callers must not change its keys or every layer
            // using it would change.
            Fades[key] = shared;
            return shared;
        }

        /// <summary>Cached three-stop colour that fades in and out over its life.</summary>
        public static Gradient Ramp(Color start, Color mid, Color end, float fadeIn = 0.1f, float fadeOutStart = 0.55f)
        {
            var key = (start, mid, end, fadeIn, fadeOutStart);
            if (Ramps.TryGetValue(key, out Gradient shared))
            {
                return shared;
            }

            shared = new Gradient();
            // The mid colour sits at 45% of life; unlike FadeInOut the fade keys are used as
            // given.
            shared.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(mid, 0.45f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(1f, fadeOutStart), new GradientAlphaKey(0f, 1f) });
            // Same wholesale clearing at 256 as the fade cache.
            if (Ramps.Count >= 256)
            {
                Ramps.Clear();
            }

            Ramps[key] = shared;
            return shared;
        }

        /// <summary>A cached ease-in-out size curve from one multiplier to another.</summary>
        public static AnimationCurve Grow(float from, float to)
        {
            var key = (from, to);
            if (Grows.TryGetValue(key, out AnimationCurve shared))
            {
                return shared;
            }

            // The curve eases from the from multiplier at the start of life to the to multiplier
            // at the end.
            shared = AnimationCurve.EaseInOut(0f, from, 1f, to);
            // Same wholesale clearing at 256 as the gradient caches.
            if (Grows.Count >= 256)
            {
                Grows.Clear();
            }

            Grows[key] = shared;
            return shared;
        }

        /// <summary>
        /// Returns one shared curve, not a copy: size rises from 0.3 to 1 in the first 15% of life,
        /// then falls to 0.2.
        /// </summary>
        public static AnimationCurve PopShrink() => PopCurve;

        /// <summary>A short point light that fades out, destroyed with the parent.</summary>
        public static void Flash(GameObject root, Color colour, float range, float intensity, float life = 0.3f, float flicker = 0f)
        {
            if (root == null)
            {
                return;
            }

            // The light sits on a child of root, so destroying root also removes the light and its
            // fader.
            var host = new GameObject("light");
            host.transform.SetParent(root.transform, false);
            var light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.Auto;
            // Intensity set here is overwritten by the fader from its first Update onward.
            host.AddComponent<FxLightFader>().Begin(light, intensity, life, flicker);
        }

        // Shared burst arrays and curves, reused by every layer.
        private static readonly ParticleSystem.Burst[] NoBursts = new ParticleSystem.Burst[0];
        private static readonly ParticleSystem.Burst[] OneBurst = new ParticleSystem.Burst[1];
        private static readonly AnimationCurve SheetFrameCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        private static readonly AnimationCurve TrailTaperCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        private static readonly AnimationCurve PopCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.2f));

        // Caches of shared gradients and curves, so they are not rebuilt on every call.
        private static readonly Dictionary<(float, float, Color), Gradient> Fades = new Dictionary<(float, float, Color), Gradient>();
        private static readonly Dictionary<(Color, Color, Color, float, float), Gradient> Ramps = new Dictionary<(Color, Color, Color, float, float), Gradient>();
        private static readonly Dictionary<(float, float), AnimationCurve> Grows = new Dictionary<(float, float), AnimationCurve>();
    }

    /// <summary>Linear fade on a transient light: a quick rise and a steady decay, with optional flicker.</summary>
    internal sealed class FxLightFader : MonoBehaviour
    {
        /// <summary>
        /// Begin must be called right after the component is added; Update reads these fields on
        /// every frame.
        /// </summary>
        private Light _light;
        private float _peak;
        private float _life;
        private float _flicker;
        private float _start;
        private float _seed;

        public void Begin(Light light, float peak, float life, float flicker)
        {
            _light = light;
            _peak = peak;
            // Life is floored at 0.05 s.
            _life = Mathf.Max(0.05f, life);
            _flicker = flicker;
            _start = Time.time;
            // A random offset into the Perlin noise keeps separate lights from flickering in step.
            _seed = Random.value * 100f;
        }

        private void Update()
        {
            if (_light == null)
            {
                // The light can be destroyed elsewhere, for example by FxAttachment.End, so the
                // fader removes itself instead of touching a missing light.
                Destroy(this);
                return;
            }

            float t = (Time.time - _start) / _life;
            if (t >= 1f)
            {
                _light.intensity = 0f;
                // Destroying the light's host also removes this fader, which lives on the same
                // object.
                Destroy(_light.gameObject);
                return;
            }

            // Intensity rises linearly over the first 10% of life and falls linearly over the
            // remaining 90%. Example: t 0.05 gives 0.5, t 0.1 gives 1, t 0.55 gives 1 - 0.45 / 0.9
            // = 0.5.
            float rise = t < 0.1f ? t / 0.1f : 1f - (t - 0.1f) / 0.9f;
            // Perlin noise lies roughly in 0..1, so a flicker of 0.5 scales intensity between
            // about 0.5 and 1; sampling at nine times game time sets how fast it wavers.
            float flick = _flicker > 0f ? 1f - _flicker * Mathf.PerlinNoise(_seed, Time.time * 9f) : 1f;
            _light.intensity = _peak * rise * flick;
        }
    }

    /// <summary>
    /// A long-lived effect tied to a character, refreshed while it is needed. Only one instance per
    /// (character, kind) is tracked: a second cast or a freshly applied status reuses it.
    /// </summary>
    internal sealed class FxAttachment : MonoBehaviour
    {
        /// <summary>
        /// One live attachment per pair of character instance id and kind string; Create overwrites
        /// the slot, while End and OnDestroy clear it only if it still points at that instance.
        /// </summary>
        private static readonly Dictionary<(int, string), FxAttachment> Live = new Dictionary<(int, string), FxAttachment>();

        private (int, string) _key;
        /// <summary>
        /// Built on the first SetRate and keyed by layer name.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ParticleSystem> _rateLayers;

        /// <summary>
        /// Raised only by Refresh and lowered only by LowerTo, so callers can adjust strength
        /// without recreating the effect.
        /// </summary>
        public int Level { get; private set; }
        private Character _owner;
        private float _until;
        /// <summary>
        /// Filled by End with every child system, inactive ones included.
        /// </summary>
        private ParticleSystem[] _systems;
        private bool _stopping;
        /// <summary>
        /// Zero means no status is watched.
        /// </summary>
        private int _watchHash;
        /// <summary>
        /// Set once the watched status has been seen on the owner.
        /// </summary>
        private bool _seen;
        private float _born;
        /// <summary>
        /// Earliest time of the next status check, so the status manager is polled at most every
        /// 0.25 s.
        /// </summary>
        private float _nextPoll;

        public bool Stopping => _stopping;

        public void LowerTo(int level)
        {
            if (level < Level)
            {
                Level = level;
            }
        }

        public float Age => Time.time - _born;

        public void SetRate(string layer, float rate)
        {
            // Cached by layer name.
            if (_rateLayers != null && _rateLayers.TryGetValue(layer, out ParticleSystem cached) && cached != null)
            {
                ParticleSystem.EmissionModule em = cached.emission;
                em.rateOverTime = rate;
                return;
            }
            // Every child system with a matching name gets the rate and is cached; if none match,
            // the call does nothing.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
            {
                if (ps.name == layer)
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.rateOverTime = rate;
                    (_rateLayers ?? (_rateLayers = new System.Collections.Generic.Dictionary<string, ParticleSystem>()))[layer] = ps;
                }
            }
        }

        /// <summary>Tie the effect's life to a status effect hash: it ends once the status is gone from the owner.</summary>
        public FxAttachment Watch(int statusHash)
        {
            _watchHash = statusHash;
            return this;
        }

        private bool StatusGone()
        {
            // Returns false when nothing is watched or between polls, so the effect keeps running
            // until the next check.
            if (_watchHash == 0 || Time.time < _nextPoll)
            {
                return false;
            }

            // Update tests the owner for null first, so this point is only reached with a live
            // owner.
            _nextPoll = Time.time + 0.25f;
            SEMan sem = _owner.GetSEMan();
            if (sem != null && sem.HaveStatusEffect(_watchHash))
            {
                _seen = true;
                return false;
            }

            // The status can land a little after the cast begins, so give it a short window before
            // declaring the effect off.
            return _seen || Time.time - _born > 0.75f && _owner.IsOwner();
        }

        /// <summary>Extend an existing attachment of this kind instead of stacking a second copy.</summary>
        public static FxAttachment Refresh(Character owner, string kind, float seconds, int level)
        {
            if (owner == null)
            {
                return null;
            }

            // Stopping attachments are passed over, so a caller asking during a fade-out gets null
            // and builds a new one.
            if (Live.TryGetValue((owner.GetInstanceID(), kind), out FxAttachment existing) && existing != null && !existing._stopping)
            {
                // Taking the later end time means a refresh can extend but never shorten the
                // effect. Example: 2 s left and a 1 s refresh keeps 2 s.
                existing._until = Mathf.Max(existing._until, Time.time + seconds);
                if (level > existing.Level)
                {
                    existing.Level = level;
                }

                return existing;
            }

            // Null tells the caller no running attachment exists and it should build a root and
            // call Create.
            return null;
        }

        public static FxAttachment Create(Character owner, string kind, float seconds, int level, GameObject root)
        {
            // Root must not be null. A previous attachment under the same key is replaced in the
            // table but keeps running until its own end conditions fire.
            var att = root.AddComponent<FxAttachment>();
            att._key = (owner.GetInstanceID(), kind);
            att._owner = owner;
            att._until = Time.time + seconds;
            att._born = Time.time;
            att.Level = level;
            Live[att._key] = att;
            return att;
        }

        public static FxAttachment Find(Character owner, string kind)
        {
            // Like Refresh but read-only: it neither extends the time nor changes the level.
            return owner != null && Live.TryGetValue((owner.GetInstanceID(), kind), out FxAttachment existing) && existing != null && !existing._stopping ? existing : null;
        }

        public static void Stop(Character owner, string kind)
        {
            if (owner == null)
            {
                return;
            }

            if (Live.TryGetValue((owner.GetInstanceID(), kind), out FxAttachment existing) && existing != null)
            {
                // End guards against a second call, so stopping an attachment that is already
                // stopping is harmless.
                existing.End();
            }
        }

        private void Update()
        {
            // After End only the delayed destroy remains, so no further checks run.
            if (_stopping)
            {
                return;
            }

            // A dead owner must end its effects rather than trail them behind its corpse.
            if (_owner == null || _owner.IsDead() || Time.time >= _until || StatusGone())
            {
                End();
            }
        }

        /// <summary>
        /// Ending clears particles at once and destroys lights, but keeps the root alive for 1.2 s
        /// before destroying it.
        /// </summary>
        internal void End()
        {
            if (_stopping)
            {
                return;
            }

            // Set first so Update, Stop and a second End ignore this instance from now on.
            _stopping = true;
            // The slot is cleared only if it still holds this instance; a newer attachment created
            // under the same key must stay tracked.
            if (Live.TryGetValue(_key, out FxAttachment current) && current == this)
            {
                Live.Remove(_key);
            }

            _systems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in _systems)
            {
                // StopEmittingAndClear removes live particles too, so nothing lingers behind the
                // owner.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                Destroy(light.gameObject);
            }

            Destroy(gameObject, 1.2f);
        }

        private void OnDestroy()
        {
            // Covers destruction by other routes, such as a root lifetime or a destroyed parent,
            // with the same check so a newer attachment under this key is left in place.
            if (Live.TryGetValue(_key, out FxAttachment current) && current == this)
            {
                Live.Remove(_key);
            }
        }
    }
}
