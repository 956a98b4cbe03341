/*
 * Builds the archer's particle effects. Each public method first packs its arguments into an FxMsg
 * for FxNet.Send and returns at once when that call reports true; otherwise it draws the effect
 * locally. StormHit and Discharge hand the point to StormFx with the blue storm colours. Deadeye,
 * MagicShot and Slinger build their own layers on a root object and stop early when that root
 * comes back null. MagicShot and Slinger attach the root with FxFollow so the effect moves with
 * the projectile or the hand.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class ArcherFx
    {
        /// <summary>Storm Volley detonation and the per-hit mark flash — one crackle of forked blue-white.</summary>
        public static void StormHit(Vector3 point)
        {
            // The message holds only the point, the one value the local Crackle needs.
            if (FxNet.Send(new FxMsg { Id = FxId.ArcherStorm, A = point })) return;
            StormFx.Crackle(point, Pal.StormCore, Pal.Storm);
        }

        /// <summary>Orb of Discharge: a bolt from the sky and a small pulse.</summary>
        public static void Discharge(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.ArcherDischarge, A = point })) return;
            StormFx.Discharge(point, Pal.StormCore, Pal.Storm);
        }

        /// <summary>Call of the Deadeye: the point the ground arrows aim at — a brief aim glint.</summary>
        public static void Deadeye(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.Deadeye, A = point })) return;
            // Nothing is drawn when the root comes back null.
            GameObject g = Fx.Root("deadeye", point, 0.8f);
            if (g == null) return;
            Color gold = new Color(1f, 0.95f, 0.8f);
            // Two fixed sparks make a cross: arm 0 at 0° with size 1.1 and arm 1 at 90° with size
            // 0.7, so one bar is longer than the other. Both have zero speed and the same 0.2 s
            // life.
            for (int arm = 0; arm < 2; arm++)
            {
                float angle = arm * 90f;
                Fx.Layer(g, new FxSpec
                {
                    Name = "glint" + arm, Texture = "fx_spark", Burst = 1,
                    LifeMin = 0.2f, LifeMax = 0.2f, SpeedMin = 0f, SpeedMax = 0f,
                    SizeMin = arm == 0 ? 1.1f : 0.7f, SizeMax = arm == 0 ? 1.1f : 0.7f,
                    RotationMin = angle, RotationMax = angle,
                    ColorA = gold, ColorB = gold, SizeOverLife = Fx.PopShrink(),
                    Shape = FxShape.Point, Intensity = 1.6f, MaxScreenSize = 4f
                });
            }
            // The ring grows from 0.3 to 1 of its size over its 0.25 s life and fades in and out,
            // so it expands under the cross.
            Fx.Layer(g, new FxSpec
            {
                Name = "ring", Texture = "fx_ring", Burst = 1,
                LifeMin = 0.25f, LifeMax = 0.25f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 1f, SizeMax = 1f,
                ColorA = Pal.Gold, ColorB = Pal.Gold, SizeOverLife = Fx.Grow(0.3f, 1f),
                OverLife = Fx.FadeInOut(0.03f, 0.3f),
                Shape = FxShape.Point, Intensity = 1.2f, MaxScreenSize = 4f
            });
        }

        /// <summary>Arrow of Magic: the magic shaft's head and a pink-tinted trail following it.</summary>
        public static void MagicShot(Projectile projectile)
        {
            // The send path is tried only when the projectile exists and its id is not none. A
            // projectile without an id falls through to local drawing instead of returning.
            if (projectile != null && !FxNet.IdOf(projectile).IsNone() && FxNet.Send(new FxMsg { Id = FxId.MagicShot, Z1 = FxNet.IdOf(projectile) }))
                return;
            // A null projectile gets past the send check, so it must be caught here before its
            // transform is read.
            if (projectile == null) return;
            GameObject g = Fx.Root("magic_shot", projectile.transform.position, 8f);
            if (g == null) return;
            FxFollow.Attach(g, projectile.transform, 0.5f);
            // The looping trail emits 70 particles per second. Each particle shrinks from full
            // size to 0.2 over its life and takes a colour between Arcane and ArcanePink.
            Fx.Layer(g, new FxSpec
            {
                Name = "trail", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 70f,
                LifeMin = 0.25f, LifeMax = 0.4f, SpeedMin = 0f, SpeedMax = 0.15f,
                SizeMin = 0.03f, SizeMax = 0.05f, ColorA = Pal.Arcane, ColorB = Pal.ArcanePink,
                Noise = 0.2f, SizeOverLife = Fx.Grow(1f, 0.2f),
                Shape = FxShape.Sphere, ShapeRadius = 0.03f, Intensity = 1.3f
            });
            // The head colour starts as Arcane blended 40% toward white, so it reads paler than
            // the trail. Unlike the trail it sets World to false.
            Fx.Layer(g, new FxSpec
            {
                Name = "head", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 25f,
                LifeMin = 0.06f, LifeMax = 0.08f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.16f, SizeMax = 0.2f, ColorA = Color.Lerp(Pal.Arcane, Color.white, 0.4f), ColorB = Pal.Arcane,
                Shape = FxShape.Point, World = false, Intensity = 1.2f
            });
        }

        /// <summary>Quick Crank's Arrow Slinger: a burst of wind ring-revolving at the shooting hand.</summary>
        public static void Slinger(Player player, bool crossbow)
        {
            // The send path runs only for a non-null player and carries the crossbow choice in
            // Flag.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.Slinger, Z1 = FxNet.IdOf(player), Flag = crossbow })) return;
            Transform hand = Fxh.Hand(player, crossbow);
            // The crossbow flag selects the root name here and, below, the colour: Brass with
            // "quick_crank", Wind with "arrow_slinger".
            GameObject g = Fx.Root(crossbow ? "quick_crank" : "arrow_slinger", hand.position, 1.5f);
            if (g == null) return;
            FxFollow.Attach(g, hand, 0.6f);
            Color col = crossbow ? Pal.Brass : Pal.Wind;
            // Twelve particles start on a 0.3 ring with zero speed. They are moved only by the
            // OrbitalY spin of 9 and an upward drift of 0.3, and they are drawn stretched.
            Fx.Layer(g, new FxSpec
            {
                Name = "whirl", Texture = "fx_glow", Burst = 12,
                LifeMin = 0.4f, LifeMax = 0.55f, SpeedMin = 0f, SpeedMax = 0f, OrbitalY = 9f,
                SizeMin = 0.035f, SizeMax = 0.055f, ColorA = col, ColorB = Color.white,
                Shape = FxShape.Ring, ShapeRadius = 0.3f, ShapeThickness = 0f, Linear = new Vector3(0f, 0.3f, 0f),
                Render = UnityEngine.ParticleSystemRenderMode.Stretch, LengthScale = 1f, VelocityScale = 0.08f, Intensity = 1.3f
            });
            Fxh.Pop(g, col, 0.5f, 0.2f, 1f);
        }
    }
}
