// Stand-in for the engine's ParticleSystem: module settings held as values, and a particle list that Emit fills; nothing moves or draws.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // Every module's settings, keyed "module.setting".
        private readonly ValueBag<string> _values = new ValueBag<string>();
        private readonly List<Particle> _particles = new List<Particle>();
        private System.Random _random;
        private uint _seed;

        internal T Get<T>(string key, T fallback) => _values.Get(key, fallback);

        internal void Put(string key, object value) => _values.Set(key, value);

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = this };
        public TrailModule trails => new TrailModule { s = this };
        public LightsModule lights => new LightsModule { s = this };

        public bool isPlaying { get; private set; }
        public int particleCount => _particles.Count;

        public uint randomSeed
        {
            get => _seed;
            set
            {
                _seed = value;
                _random = new System.Random((int)value);
            }
        }

        private float Next()
        {
            // The seed starts at zero and is never drawn at random, so every system whose seed is
            // not set gives the same sequence. Unity's default auto random seed picks a new seed
            // each time the system plays.
            if (_random == null) _random = new System.Random((int)_seed);
            return (float)_random.NextDouble();
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Starts the systems; their bursts at time zero are emitted at once.
        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (system.isPlaying) continue;
                system.isPlaying = true;
                // Only bursts at time zero or earlier are emitted, at once inside Play and never
                // again. Nothing here emits from rateOverTime or honours startDelay. Unity emits
                // during simulation, with bursts at their own times.
                foreach (Burst burst in system.Get("emission.bursts", new Burst[0]))
                    if (burst.time <= 0f && system.emission.enabled) system.Emit((int)burst.count.Evaluate(0f, system.Next()));
            }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                // Particles left by StopEmitting stay in the list for good, since nothing here
                // ages or removes them. In Unity they die out over their lifetime.
                system.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._particles.Clear();
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren)) system._particles.Clear();
        }

        // New particles take the main module's start values, up to maxParticles.
        public void Emit(int count) => Emit(new EmitParams(), count);

        public void Emit(EmitParams emitParams, int count)
        {
            MainModule m = main;
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            // Unlike Unity, Emit takes no start position or direction from the shape module and no
            // velocity from startSpeed. A particle sits at the origin of its simulation space,
            // with zero velocity, unless EmitParams sets these values.
            for (int i = 0; i < count && _particles.Count < m.maxParticles; i++)
            {
                float life = emitParams.lifetimeSet ? emitParams.startLifetime : m.startLifetime.Evaluate(0f, Next());
                Vector3 origin = world ? transform.position : Vector3.zero;
                _particles.Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : origin,
                    velocity = emitParams.velocitySet ? emitParams.velocity : Vector3.zero,
                    startSize = emitParams.sizeSet ? emitParams.startSize : m.startSize.Evaluate(0f, Next()),
                    startColor = emitParams.colorSet ? emitParams.startColor : (Color32)m.startColor.Evaluate(0f, Next()),
                    rotation = m.startRotation.Evaluate(0f, Next()) * Mathf.Rad2Deg,
                    startLifetime = life,
                    remainingLifetime = life
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = System.Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            /// <summary>
            /// The remaining lifetime keeps its start value, because nothing here counts it down.
            /// </summary>
            public float remainingLifetime { get; set; }

            /// <summary>
            /// The system argument is ignored and the start size is returned as it is, whereas
            /// Unity applies the system's size-changing modules such as size over lifetime.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;

            /// <summary>
            /// The system argument is ignored and the start colour is returned as it is, whereas
            /// Unity applies the system's colour modules such as colour over lifetime.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        // A value given only where set; the rest come from the main module.
        public partial struct EmitParams
        {
            internal bool positionSet, velocitySet, sizeSet, lifetimeSet, colorSet;
            private Vector3 _position, _velocity;
            private float _startSize, _startLifetime;
            private Color32 _startColor;

            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; velocitySet = true; } }
            public float startSize { get => _startSize; set { _startSize = value; sizeSet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; lifetimeSet = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; colorSet = true; } }
            /// <summary>
            /// This value is stored but never read by Emit. In Unity, setting it keeps the shape
            /// module's influence on a position given in EmitParams.
            /// </summary>
            public bool applyShapeToPosition { get; set; }
        }

        public partial struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public partial struct MinMaxCurve
        {
            private float _min, _max, _multiplier;
            private AnimationCurve _curveMax;

            public ParticleSystemCurveMode mode { get; set; }

            public MinMaxCurve(float constant)
            {
                this = default(MinMaxCurve);
                mode = ParticleSystemCurveMode.Constant;
                _min = _max = _multiplier = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default(MinMaxCurve);
                mode = ParticleSystemCurveMode.TwoConstants;
                _min = min;
                _max = max;
                _multiplier = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default(MinMaxCurve);
                mode = ParticleSystemCurveMode.Curve;
                _multiplier = multiplier;
                _curveMax = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float constant { get => _max; set => _max = value; }
            public float constantMax { get => _max; set => _max = value; }
            public AnimationCurve curve { get => _curveMax; set => _curveMax = value; }

            // For constants the multiplier is the (upper) constant itself; a new one scales both ends.
            public float curveMultiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? _max : _multiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        if (_max != 0f) _min *= value / _max;
                        _max = value;
                    }
                    else if (mode == ParticleSystemCurveMode.Constant) _min = _max = value;
                    _multiplier = value;
                }
            }

            // The value at a normalised time, lerp picking between the two ends.
            public float Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return _max;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(_min, _max, lerp);
                    default: return _curveMax != null ? _curveMax.Evaluate(time) * _multiplier : _multiplier;
                }
            }
        }

        public partial struct MinMaxGradient
        {
            private Color _min, _max;
            private Gradient _gradientMax;

            public ParticleSystemGradientMode mode { get; set; }

            public MinMaxGradient(Color color)
            {
                this = default(MinMaxGradient);
                mode = ParticleSystemGradientMode.Color;
                _min = _max = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default(MinMaxGradient);
                mode = ParticleSystemGradientMode.TwoColors;
                _min = min;
                _max = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default(MinMaxGradient);
                mode = ParticleSystemGradientMode.Gradient;
                _gradientMax = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color color { get => _max; set => _max = value; }
            public Color colorMin { get => _min; set => _min = value; }
            public Color colorMax { get => _max; set => _max = value; }
            public Gradient gradient { get => _gradientMax; set => _gradientMax = value; }

            public Color Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return _max;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(_min, _max, lerp);
                    case ParticleSystemGradientMode.RandomColor: return _gradientMax != null ? _gradientMax.Evaluate(lerp) : Color.white;
                    default: return _gradientMax != null ? _gradientMax.Evaluate(time) : Color.white;
                }
            }
        }

        public partial struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.Get("main.duration", 5f); set => s.Put("main.duration", value); }
            public bool loop { get => s.Get("main.loop", true); set => s.Put("main.loop", value); }
            public bool playOnAwake { get => s.Get("main.playOnAwake", true); set => s.Put("main.playOnAwake", value); }
            public MinMaxCurve startDelay { get => s.Get("main.startDelay", new MinMaxCurve(0f)); set => s.Put("main.startDelay", value); }
            public MinMaxCurve startLifetime { get => s.Get("main.startLifetime", new MinMaxCurve(5f)); set => s.Put("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => s.Get("main.startSpeed", new MinMaxCurve(5f)); set => s.Put("main.startSpeed", value); }
            public MinMaxCurve startSize { get => s.Get("main.startSize", new MinMaxCurve(1f)); set => s.Put("main.startSize", value); }
            public MinMaxCurve startRotation { get => s.Get("main.startRotation", new MinMaxCurve(0f)); set => s.Put("main.startRotation", value); }
            public MinMaxGradient startColor { get => s.Get("main.startColor", new MinMaxGradient(Color.white)); set => s.Put("main.startColor", value); }
            public MinMaxCurve gravityModifier { get => s.Get("main.gravityModifier", new MinMaxCurve(0f)); set => s.Put("main.gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Put("main.simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => s.Put("main.scalingMode", value); }
            public int maxParticles { get => s.Get("main.maxParticles", 1000); set => s.Put("main.maxParticles", value); }
            public ParticleSystemStopAction stopAction { get => s.Get("main.stopAction", ParticleSystemStopAction.None); set => s.Put("main.stopAction", value); }

            public float startSizeMultiplier
            {
                get => startSize.curveMultiplier;
                set
                {
                    MinMaxCurve c = startSize;
                    c.curveMultiplier = value;
                    startSize = c;
                }
            }
        }

        public partial struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("emission.enabled", true); set => s.Put("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => s.Put("emission.rateOverTime", value); }

            public float rateOverTimeMultiplier
            {
                get => rateOverTime.curveMultiplier;
                set
                {
                    MinMaxCurve c = rateOverTime;
                    c.curveMultiplier = value;
                    rateOverTime = c;
                }
            }

            public void SetBursts(Burst[] bursts) => s.Put("emission.bursts", (Burst[])bursts.Clone());
        }

        public partial struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("shape.enabled", true); set => s.Put("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => s.Put("shape.shapeType", value); }
            public float radius { get => s.Get("shape.radius", 1f); set => s.Put("shape.radius", value); }
            public float radiusThickness { get => s.Get("shape.radiusThickness", 1f); set => s.Put("shape.radiusThickness", value); }
            public float angle { get => s.Get("shape.angle", 25f); set => s.Put("shape.angle", value); }
            public Vector3 rotation { get => s.Get("shape.rotation", Vector3.zero); set => s.Put("shape.rotation", value); }
            public Vector3 scale { get => s.Get("shape.scale", Vector3.one); set => s.Put("shape.scale", value); }
            public float randomDirectionAmount { get => s.Get("shape.randomDirectionAmount", 0f); set => s.Put("shape.randomDirectionAmount", value); }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Put("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => s.Put("colorOverLifetime.color", value); }
        }

        public partial struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("sizeOverLifetime.enabled", false); set => s.Put("sizeOverLifetime.enabled", value); }
            public MinMaxCurve size { get => s.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); set => s.Put("sizeOverLifetime.size", value); }
        }

        public partial struct RotationOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("rotationOverLifetime.enabled", false); set => s.Put("rotationOverLifetime.enabled", value); }
            public MinMaxCurve z { get => s.Get("rotationOverLifetime.z", new MinMaxCurve(0f)); set => s.Put("rotationOverLifetime.z", value); }
        }

        public partial struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("velocityOverLifetime.enabled", false); set => s.Put("velocityOverLifetime.enabled", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("velocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => s.Put("velocityOverLifetime.space", value); }
            public MinMaxCurve x { get => s.Get("velocityOverLifetime.x", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.x", value); }
            public MinMaxCurve y { get => s.Get("velocityOverLifetime.y", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.y", value); }
            public MinMaxCurve z { get => s.Get("velocityOverLifetime.z", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.z", value); }
            public MinMaxCurve orbitalX { get => s.Get("velocityOverLifetime.orbitalX", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.orbitalX", value); }
            public MinMaxCurve orbitalY { get => s.Get("velocityOverLifetime.orbitalY", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.orbitalY", value); }
            public MinMaxCurve orbitalZ { get => s.Get("velocityOverLifetime.orbitalZ", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.orbitalZ", value); }
            public MinMaxCurve radial { get => s.Get("velocityOverLifetime.radial", new MinMaxCurve(0f)); set => s.Put("velocityOverLifetime.radial", value); }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("limitVelocityOverLifetime.enabled", false); set => s.Put("limitVelocityOverLifetime.enabled", value); }
            public MinMaxCurve drag { get => s.Get("limitVelocityOverLifetime.drag", new MinMaxCurve(0f)); set => s.Put("limitVelocityOverLifetime.drag", value); }
            public MinMaxCurve limit { get => s.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)); set => s.Put("limitVelocityOverLifetime.limit", value); }
        }

        public partial struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("noise.enabled", false); set => s.Put("noise.enabled", value); }
            public MinMaxCurve strength { get => s.Get("noise.strength", new MinMaxCurve(1f)); set => s.Put("noise.strength", value); }
            public float frequency { get => s.Get("noise.frequency", 0.5f); set => s.Put("noise.frequency", value); }
            public MinMaxCurve scrollSpeed { get => s.Get("noise.scrollSpeed", new MinMaxCurve(0f)); set => s.Put("noise.scrollSpeed", value); }
            public ParticleSystemNoiseQuality quality { get => s.Get("noise.quality", ParticleSystemNoiseQuality.High); set => s.Put("noise.quality", value); }
        }

        public partial struct TextureSheetAnimationModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("textureSheetAnimation.enabled", false); set => s.Put("textureSheetAnimation.enabled", value); }
            public int numTilesX { get => s.Get("textureSheetAnimation.numTilesX", 1); set => s.Put("textureSheetAnimation.numTilesX", value); }
            public int numTilesY { get => s.Get("textureSheetAnimation.numTilesY", 1); set => s.Put("textureSheetAnimation.numTilesY", value); }
            public ParticleSystemAnimationType animation { get => s.Get("textureSheetAnimation.animation", ParticleSystemAnimationType.WholeSheet); set => s.Put("textureSheetAnimation.animation", value); }
            public MinMaxCurve frameOverTime { get => s.Get("textureSheetAnimation.frameOverTime", new MinMaxCurve(0f)); set => s.Put("textureSheetAnimation.frameOverTime", value); }
            public MinMaxCurve startFrame { get => s.Get("textureSheetAnimation.startFrame", new MinMaxCurve(0f)); set => s.Put("textureSheetAnimation.startFrame", value); }
            public int cycleCount { get => s.Get("textureSheetAnimation.cycleCount", 1); set => s.Put("textureSheetAnimation.cycleCount", value); }
        }

        public partial struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("trails.enabled", false); set => s.Put("trails.enabled", value); }
            public ParticleSystemTrailMode mode { get => s.Get("trails.mode", ParticleSystemTrailMode.PerParticle); set => s.Put("trails.mode", value); }
            public float ratio { get => s.Get("trails.ratio", 1f); set => s.Put("trails.ratio", value); }
            public MinMaxCurve lifetime { get => s.Get("trails.lifetime", new MinMaxCurve(1f)); set => s.Put("trails.lifetime", value); }
            public float minVertexDistance { get => s.Get("trails.minVertexDistance", 0.2f); set => s.Put("trails.minVertexDistance", value); }
            public bool worldSpace { get => s.Get("trails.worldSpace", false); set => s.Put("trails.worldSpace", value); }
            public bool dieWithParticles { get => s.Get("trails.dieWithParticles", true); set => s.Put("trails.dieWithParticles", value); }
            public ParticleSystemTrailTextureMode textureMode { get => s.Get("trails.textureMode", ParticleSystemTrailTextureMode.Stretch); set => s.Put("trails.textureMode", value); }
            public bool sizeAffectsWidth { get => s.Get("trails.sizeAffectsWidth", true); set => s.Put("trails.sizeAffectsWidth", value); }
            public bool sizeAffectsLifetime { get => s.Get("trails.sizeAffectsLifetime", false); set => s.Put("trails.sizeAffectsLifetime", value); }
            public bool inheritParticleColor { get => s.Get("trails.inheritParticleColor", true); set => s.Put("trails.inheritParticleColor", value); }
            public MinMaxCurve widthOverTrail { get => s.Get("trails.widthOverTrail", new MinMaxCurve(1f)); set => s.Put("trails.widthOverTrail", value); }
        }

        public partial struct LightsModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get("lights.enabled", false); set => s.Put("lights.enabled", value); }
            public Light light { get => s.Get<Light>("lights.light", null); set => s.Put("lights.light", value); }
            public float ratio { get => s.Get("lights.ratio", 0f); set => s.Put("lights.ratio", value); }
            public int maxLights { get => s.Get("lights.maxLights", 20); set => s.Put("lights.maxLights", value); }
            public bool useParticleColor { get => s.Get("lights.useParticleColor", true); set => s.Put("lights.useParticleColor", value); }
            public bool alphaAffectsIntensity { get => s.Get("lights.alphaAffectsIntensity", true); set => s.Put("lights.alphaAffectsIntensity", value); }
            public bool sizeAffectsRange { get => s.Get("lights.sizeAffectsRange", true); set => s.Put("lights.sizeAffectsRange", value); }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }
    }

    /// <summary>
    /// TwoCurves, which Unity numbers 2, is not declared here, so a random value between two curves
    /// can't be expressed.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    /// <summary>
    /// TwoGradients, which Unity numbers 3, is not declared here.
    /// </summary>
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    /// <summary>
    /// Only None is declared here; Unity also has Disable, Destroy and Callback.
    /// </summary>
    public enum ParticleSystemStopAction { None }
    public enum ParticleSystemNoiseQuality { Low, High = 2 }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemTrailMode { PerParticle }
    public enum ParticleSystemTrailTextureMode { Stretch }
    public enum ParticleSystemRenderSpace { View }
    /// <summary>
    /// Unity's VerticalBillboard, Mesh and None render modes are not declared here.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    /// <summary>
    /// Unity's third member, Custom, is not declared here.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
}
