/*
 * Preset particle effects and placement helpers shared by the effect code. Pop, Sparks, Puff and
 * Decal each fill an FxSpec and hand it to Fx.Layer on the given root, returning the particle
 * system it makes. They differ in texture, motion, spread of values and how size and alpha change
 * over life. The remaining helpers turn a HitData or a character into a point, direction or
 * transform to place effects at.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class Fxh
    {
        /// <summary>
        /// A single motionless particle; size and life are exact values, not ranges.
        /// </summary>
        public static ParticleSystem Pop(GameObject root, Color colour,
                                         float size, float life,
                                         float intensity = 1.2f,
                                         string texture = "fx_glow")
        {
            return Fx.Layer(root, new FxSpec
            {
                Name = "pop",
                Texture = texture,
                Burst = 1,
                LifeMin = life, LifeMax = life,
                SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = size, SizeMax = size,
                ColorA = colour, ColorB = colour,
                OverLife = Fx.FadeInOut(0.04f, 0.3f),
                SizeOverLife = Fx.Grow(0.55f, 1.15f),
                Shape = FxShape.Point,
                Intensity = intensity,
                MaxScreenSize = 6f,
            });
        }

        /// <summary>
        /// Ranges run from 60% of the given life and size up to the full value; life 0.5 gives 0.3
        /// to 0.5. Particles are drawn stretched along their motion.
        /// </summary>
        public static ParticleSystem Sparks(GameObject root, Color a, Color b,
                                            int count, float speedMin, float speedMax,
                                            float life, float size,
                                            FxShape shape = FxShape.Sphere,
                                            float shapeRadius = 0.05f,
                                            float gravity = 0.6f,
                                            float coneAngle = 30f)
        {
            return Fx.Layer(root, new FxSpec
            {
                Name = "sparks",
                Texture = "fx_glow",
                Burst = count,
                LifeMin = life * 0.6f, LifeMax = life,
                SpeedMin = speedMin, SpeedMax = speedMax,
                SizeMin = size * 0.6f, SizeMax = size,
                ColorA = a, ColorB = b,
                Gravity = gravity, Drag = 1.5f,
                Shape = shape, ShapeRadius = shapeRadius, ConeAngle = coneAngle,
                Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 1f, VelocityScale = 0.05f,
                OverLife = Fx.FadeInOut(0.02f, 0.4f),
                Intensity = 1.4f,
            });
        }

        /// <summary>
        /// Non-additive smoke. Life spans 75% to 100% and speed 50% to 100% of the given values,
        /// and rise becomes the upward part of Linear.
        /// </summary>
        public static ParticleSystem Puff(GameObject root, Color colour,
                                          int count, float sizeMin, float sizeMax,
                                          float life, float speed, float rise = 0.2f)
        {
            return Fx.Layer(root, new FxSpec
            {
                Name = "puff",
                Texture = "fx_smoke_sheet",
                Additive = false,
                SheetRandomRow = 2,
                Burst = count,
                LifeMin = life * 0.75f, LifeMax = life,
                SpeedMin = speed * 0.5f, SpeedMax = speed,
                Drag = 1.5f,
                SizeMin = sizeMin, SizeMax = sizeMax,
                ColorA = colour, ColorB = colour,
                SizeOverLife = Fx.Grow(0.7f, 1.6f),
                OverLife = Fx.FadeInOut(0.1f, 0.35f),
                Shape = FxShape.Sphere, ShapeRadius = 0.15f,
                Linear = new Vector3(0f, rise, 0f),
                Spin = 40f,
            });
        }

        /// <summary>
        /// One flat horizontal-billboard particle; a positive throb replaces the ordinary fade with
        /// Throbbing's alpha.
        /// </summary>
        public static ParticleSystem Decal(GameObject root, string texture, bool additive,
                                           Color colour, float size, float life,
                                           float spin = 0f, float intensity = 1f,
                                           float grow = 0.6f, float throb = 0f)
        {
            return Fx.Layer(root, new FxSpec
            {
                Name = "decal",
                Texture = texture,
                Additive = additive,
                Burst = 1,
                LifeMin = life, LifeMax = life,
                SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = size, SizeMax = size,
                ColorA = colour, ColorB = colour,
                OverLife = throb > 0f ? Throbbing(throb) : Fx.FadeInOut(0.04f, 0.45f),
                SizeOverLife = Fx.Grow(grow, 1f),
                Spin = spin,
                Shape = FxShape.Point,
                Render = ParticleSystemRenderMode.HorizontalBillboard,
                MaxScreenSize = 50f,
                Intensity = intensity,
            });
        }

        // The decal's fade with two beats while it holds: each dips the glow by throb (0..1).
        private static Gradient Throbbing(float throb)
        {
            // Example: throb 0.3 gives low 0.7; a throb above 1 clamps, so the dips reach full
            // transparency.
            float low = 1f - Mathf.Clamp01(throb);
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.04f), new GradientAlphaKey(low, 0.15f), new GradientAlphaKey(1f, 0.26f),
                        new GradientAlphaKey(low, 0.37f), new GradientAlphaKey(1f, 0.45f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        public static Vector3 Front(HitData hit)
        {
            // Steps 0.18 back against the hit direction, toward where the blow came from; with no
            // usable direction the point is returned unchanged.
            Vector3 normal = hit.m_dir.sqrMagnitude > 0.001f
                ? hit.m_dir.normalized : Vector3.zero;
            return hit.m_point - normal * 0.18f;
        }

        public static Vector3 Dir(HitData hit, Vector3 fallback)
        {
            return hit.m_dir.sqrMagnitude > 0.001f ? hit.m_dir.normalized : fallback;
        }

        public static Transform Hand(Player player, bool weaponSide = false)
        {
            // Left hand by default and right hand when weaponSide; falls back to the player's
            // transform, and returns null only when player is null.
            VisEquipment equipment = player != null
                ? player.GetComponent<VisEquipment>() : null;
            Transform hand = equipment != null
                ? (weaponSide ? equipment.m_rightHand : equipment.m_leftHand) : null;
            return hand != null ? hand : (player != null ? player.transform : null);
        }

        public static Vector3 Chest(Character character)
        {
            // 60% of the body height above the character's position; character must not be null.
            return character.transform.position
                   + Vector3.up * (Body.Of(character).Height * 0.6f);
        }
    }
}
