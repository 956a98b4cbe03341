/*
 * Holds the settings of one particle layer as public fields with starting values, to be set by
 * object initialisers. It has no behaviour of its own.
 */
using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>One particle layer. Every field has a default; set what you need.</summary>
    internal sealed class FxSpec
    {
        /// <summary>
        /// Texture, Additive and Intensity match the three inputs FxAssets.Mat takes to build a
        /// material.
        /// </summary>
        public string Name = "layer";
        public string Texture = "fx_glow";
        public bool Additive = true;
        public float Intensity = 1f;

        public float Rate = 0f;
        public bool Loop = false;
        public int Burst = 10;
        public float Duration = 0.2f;

        /// <summary>
        /// Each Min/Max pair bounds a range; rotation starts at a full turn, 0 to 360.
        /// </summary>
        public float LifeMin = 0.3f, LifeMax = 0.5f;
        public float SpeedMin = 0.5f, SpeedMax = 1.5f;
        public float SizeMin = 0.1f, SizeMax = 0.2f;
        public float RotationMin = 0f, RotationMax = 360f;
        public Color ColorA = Color.white, ColorB = Color.white;
        public float Spin = 0f;

        public FxShape Shape = FxShape.Sphere;
        public float ShapeRadius = 0.1f;
        public float ShapeThickness = 1f;
        public Vector3 BoxSize = Vector3.one;
        public float ConeAngle = 25f;

        public float OrbitalY = 0f;
        public float Radial = 0f;
        public Vector3 Linear = Vector3.zero;

        /// <summary>
        /// OverLife and SizeOverLife start null; every other field starts with a value.
        /// </summary>
        public Gradient OverLife;
        public AnimationCurve SizeOverLife;

        public float Gravity = 0f;
        public float Drag = 0f;

        public float Noise = 0f;
        public float NoiseFrequency = 1f;
        public bool NoiseCurl = false;

        public float Delay = 0f;
        public float TrailLife = 0.15f;
        public float TrailWidth = 1f;
        public float VelocityScale = 0.05f;
        public float LengthScale = 2f;
        public ParticleSystemRenderMode Render = ParticleSystemRenderMode.Billboard;
        public float MaxScreenSize = 1f;

        public bool World = true;
        public int SheetTiles = 1;
        public int SheetRandomRow = 0;
        public Vector3 Offset = Vector3.zero;
        /// <summary>
        /// Zero here is the starting value, as it is for Rate, Gravity, Drag and Noise.
        /// </summary>
        public int MaxParticles = 0;
    }
}
