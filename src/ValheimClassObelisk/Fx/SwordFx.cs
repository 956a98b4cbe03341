/*
 * Builds the sword visuals: searing hit flames, the riposte-ready glint at the weapon hand, the
 * riposte strike crescent and the dancing steel swirl. Each method first offers its arguments to
 * FxNet.Send in an FxMsg and returns when that call reports true, then makes a root with Fx.Root
 * and layers particles onto it. The riposte-ready root is tied to the hand through FxFollow, and
 * the dancing steel root is parented to the player. The searing and riposte strike roots are not
 * parented to anything.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class SwordFx
    {
        public static void SearingHit(Vector3 point)
        {
            // Only the point is sent, so the burst has no facing and uses sphere shapes.
            if (FxNet.Send(new FxMsg { Id = FxId.SearingHit, A = point })) return;

            GameObject root = Fx.Root("searing", point, 1.2f);
            if (root == null) return;

            // Sparks fly out from a small sphere, fading from the fire core colour to the mid
            // colour.
            Fxh.Sparks(root, Pal.FireCore, Pal.FireMid, 7, 1.2f, 3f, 0.35f, 0.05f, FxShape.Sphere, 0.05f, 0.4f, 30f);
            // Two flame-sheet licks rise at 0.5 and ramp from the fire core colour to the end
            // colour, giving a brief burn on top of the sparks.
            Fx.Layer(root, new FxSpec
            {
                Name         = "lick",
                Texture      = "fx_flame_sheet", SheetTiles = 4,
                Burst        = 2,
                LifeMin      = 0.25f,  LifeMax = 0.35f,
                SpeedMin     = 0.05f,  SpeedMax = 0.2f,
                SizeMin      = 0.16f,  SizeMax = 0.24f,
                RotationMin = 0f,     RotationMax = 0f,
                OverLife     = Fx.Ramp(Pal.FireCore, Pal.FireMid, Pal.FireEnd, 0.08f, 0.4f),
                Linear       = new Vector3(0, 0.5f, 0),   Shape = FxShape.Sphere, ShapeRadius = 0.06f,
                Intensity    = 1.1f,
            });
        }

        public static void RiposteReady(Player player)
        {
            // The player id is sent only for a non-null player.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.RiposteReady, Z1 = FxNet.IdOf(player) })) return;

            // The glint starts at the weapon-side hand, not at the body.
            Transform hand = Fxh.Hand(player, weaponSide: true);
            GameObject root = Fx.Root("riposte_ready", hand.position, 1.4f);
            if (root == null) return;

            // FxFollow ties the root to the hand transform, so the glint stays on the hand for its
            // short life.
            FxFollow.Attach(root, hand, 0.6f);
            // A cross-shaped glint: a long horizontal spark and a shorter vertical one.
            Fx.Layer(root, new FxSpec
            {
                Name        = "glint_h",
                Texture     = "fx_spark",
                Burst       = 1,
                LifeMin     = 0.28f, LifeMax = 0.28f,
                SpeedMin    = 0,     SpeedMax = 0,
                SizeMin     = 0.9f,  SizeMax = 0.9f,
                RotationMin = 0f,    RotationMax = 0f,
                ColorA      = Pal.Steel, ColorB = Pal.Steel,
                SizeOverLife = Fx.PopShrink(),
                Shape       = FxShape.Point,
                Intensity   = 1.6f,
                MaxScreenSize = 4f,
            });
            // Life and the PopShrink curve match glint_h exactly, so both arms of the cross appear
            // and vanish together.
            Fx.Layer(root, new FxSpec
            {
                Name        = "glint_v",
                Texture     = "fx_spark",
                Burst       = 1,
                LifeMin     = 0.28f, LifeMax = 0.28f,
                SpeedMin    = 0,     SpeedMax = 0,
                SizeMin     = 0.55f, SizeMax = 0.55f,
                RotationMin = 90f,   RotationMax = 90f,
                ColorA      = Pal.Steel, ColorB = Pal.Steel,
                SizeOverLife = Fx.PopShrink(),
                Shape       = FxShape.Point,
                Intensity   = 1.6f,
                MaxScreenSize = 4f,
            });
            // Motes orbit upward from the blade.
            Fx.Layer(root, new FxSpec
            {
                Name       = "motes",
                Texture    = "fx_glow",
                Burst      = 10,
                LifeMin    = 0.45f, LifeMax = 0.6f,
                SpeedMin   = 0,     SpeedMax = 0,       // still at birth...
                OrbitalY   = 7f,                        // ...then spun around the column as they rise
                SizeMin    = 0.03f, SizeMax = 0.05f,
                ColorA     = Pal.Gold, ColorB = Color.white,
                Shape      = FxShape.Ring, ShapeRadius = 0.28f, ShapeThickness = 0f,
                Linear     = new Vector3(0, 0.3f, 0),
                Intensity  = 1.4f,
            });
        }

        public static void RiposteStrike(Vector3 point, Vector3 dir, bool twoHanded)
        {
            // The hit point, the direction and whether the weapon is two-handed travel in A, B and
            // Flag.
            if (FxNet.Send(new FxMsg { Id = FxId.RiposteStrike, A = point, B = dir, Flag = twoHanded })) return;

            GameObject root = Fx.Root("riposte", point, 1.2f);
            if (root == null) return;
            // Turning the root along dir aims the ConeForward sparks below.
            root.transform.rotation = Quaternion.LookRotation(dir);

            // A two-handed weapon widens the crescent from 1.3 to 1.8.
            float width = twoHanded ? 1.8f : 1.3f;
            Fx.Layer(root, new FxSpec
            {
                Name      = "crescent",
                Texture   = "fx_slash",
                Burst     = 1,
                LifeMin   = 0.2f, LifeMax = 0.2f,
                SpeedMin  = 0,    SpeedMax = 0,
                SizeMin   = width, SizeMax = width,
                ColorA    = Pal.Gold, ColorB = Pal.Gold,
                SizeOverLife = Fx.Grow(0.7f, 1.1f),
                OverLife  = Fx.FadeInOut(0.03f, 0.35f),
                Shape     = FxShape.Point,
                Intensity = 1.4f,
                MaxScreenSize = 6f,
            });
            // Twelve white-to-gold sparks fly at speeds of 3 to 6 along the strike direction.
            Fxh.Sparks(root, Color.white, Pal.Gold, 12, 3f, 6f, 0.35f, 0.06f, FxShape.ConeForward, 0.05f, 0.8f, 35f);
            Fxh.Pop(root, Pal.Gold, 0.7f, 0.12f, 1.3f);

            // The gold flash matches the crescent and the pop.
            Fx.Flash(root, Pal.Gold, 3f, 1.2f, 0.15f);
        }

        public static void DancingSteel(Player player)
        {
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.DancingSteel, Z1 = FxNet.IdOf(player) })) return;
            if (player == null) return;

            // The root is parented to the player's transform at the feet, so the swirl moves with
            // the player.
            GameObject root = Fx.Root("dancing_steel", player.transform.position, 1.6f, player.transform);
            if (root == null) return;

            // Motionless particles on a 0.75 ring, raised 0.4, orbit the player while rising at
            // 0.9. Stretch rendering with VelocityScale 0.06 draws them as streaks along their
            // motion.
            Fx.Layer(root, new FxSpec
            {
                Name      = "swirl",
                Texture   = "fx_glow",
                Burst     = 18,
                LifeMin   = 0.6f, LifeMax = 0.85f,
                SpeedMin  = 0,    SpeedMax = 0,
                OrbitalY  = 5f,
                SizeMin   = 0.035f, SizeMax = 0.06f,
                ColorA    = Pal.Steel, ColorB = Color.white,
                Shape     = FxShape.Ring, ShapeRadius = 0.75f, ShapeThickness = 0f,
                Linear    = new Vector3(0, 0.9f, 0),
                Offset    = new Vector3(0, 0.4f, 0),
                Intensity = 1.3f,
                Render    = ParticleSystemRenderMode.Stretch, LengthScale = 1f, VelocityScale = 0.06f,
            });
        }
    }
}
