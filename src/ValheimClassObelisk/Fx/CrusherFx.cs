/*
 * Builds the crusher's frost and earth effects. ColdSnap, ColdSteelHit and Earthshaker first offer
 * their arguments to FxNet.Send and skip local drawing when it reports true. FreezeSolid and
 * Shatter have no send step and always draw locally. Body.Of supplies size values (Radius, Centre,
 * Scale, Box), so ring sizes, decals and particle volumes scale with the target. ColdSnap splits
 * into a light and a heavy branch, both scaled by radius and by a clamped strength.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class CrusherFx
    {
        /// <summary>
        /// Cold Snap: a ground frost ring, spreading rime — ice creeping
        /// over the bodies caught in it.
        /// </summary>
        public static void ColdSnap(Vector3 point, float radius, bool heavy, float strength)
        {
            // All four inputs travel in the message: point in A, radius in F1, heavy in Flag and
            // strength in F2.
            if (FxNet.Send(new FxMsg { Id = FxId.ColdSnap, A = point, F1 = radius, Flag = heavy, F2 = strength })) return;
            Vector3 ground = Fx.Ground(point);
            // Strength is clamped to 0..1 before any count is derived from it: 1.7 becomes 1 and
            // -0.2 becomes 0.
            float s = Mathf.Clamp01(strength);
            if (!heavy)
            {
                // Light branch: one ring pulse from a quarter of the radius out to the full
                // radius. Its sixth argument rises from 0.08 at s = 0 to 0.13 at s = 1.
                FxGroundCircle.Pulse(ground, radius * 0.25f, radius, 0.3f, Pal.Frost, 0.08f + 0.05f * s, 1.2f);
                GameObject gl = Fx.Root("coldsnap_light", ground + Vector3.up * 0.15f, 1.2f);
                if (gl == null) return;
                // The fleck count is 5 + round(6s), for example 8 at s = 0.5 and 11 at s = 1.
                // Speed scales with radius: radius 2 gives 8.4–10.4, and drag 3 slows the flecks.
                Fx.Layer(gl, new FxSpec
                {
                    Name = "flecks", Texture = "fx_shard", Burst = 5 + Mathf.RoundToInt(6f * s), LifeMin = 0.22f, LifeMax = 0.3f,
                    SpeedMin = radius * 4.2f, SpeedMax = radius * 5.2f, Drag = 3f, SizeMin = 0.05f, SizeMax = 0.1f,
                    ColorA = Pal.Frost, ColorB = Color.white, Gravity = 0.3f, Shape = FxShape.Ring, ShapeRadius = 0.2f, ShapeThickness = 0f,
                    Render = UnityEngine.ParticleSystemRenderMode.Stretch, LengthScale = 1.5f, VelocityScale = 0.025f, Intensity = 1.3f,
                    OverLife = Fx.FadeInOut(0.02f, 0.45f)
                });
                Fxh.Puff(gl, Pal.Mist, 2, 0.5f, 0.8f, 0.5f, 0.6f, 0.1f);
                // The early return keeps the light branch from also drawing the heavy layers.
                return;
            }
            // Heavy branch: an outer FrostDeep pulse to the full radius, then an inner Frost pulse
            // that only reaches 0.8 of the radius and takes an extra 0.07 argument.
            FxGroundCircle.Pulse(ground, radius * 0.1f, radius, 0.55f, Pal.FrostDeep, 0.2f + 0.08f * s, 1.4f);
            FxGroundCircle.Pulse(ground, radius * 0.05f, radius * 0.8f, 0.5f, Pal.Frost, 0.08f, 1.1f, 0.07f);
            GameObject g = Fx.Root("coldsnap_heavy", ground + Vector3.up * 0.08f, 2.2f);
            if (g == null) return;
            // The crack decal is sized to 0.9 of the radius, so it stays inside the outer ring.
            Fxh.Decal(g, "fx_crack", true, Pal.Frost, radius * 0.9f, 1.3f, 0f, 0.9f, 0.6f);
            // The shard count is 12 + round(10s): 12 at s = 0 and 22 at s = 1. They burst from a
            // hemisphere, fall with gravity 1.5 and spin 360.
            Fx.Layer(g, new FxSpec
            {
                Name = "shards", Texture = "fx_shard", Burst = 12 + Mathf.RoundToInt(10f * s), LifeMin = 0.55f, LifeMax = 0.85f,
                SpeedMin = 3f, SpeedMax = 5.5f, Gravity = 1.5f, SizeMin = 0.08f, SizeMax = 0.17f, Spin = 360f,
                ColorA = Pal.Frost, ColorB = Color.white, Shape = FxShape.Hemisphere, ShapeRadius = 0.35f, Intensity = 1.3f,
                OverLife = Fx.FadeInOut(0.02f, 0.6f)
            });
            // The mist count grows with the area: 10 + round(2 × radius), so radius 3 gives 16
            // puffs. They move outward at 6.3–7.8 and slow under drag 2.2. They are drawn
            // non-additive so the smoke reads as opaque.
            Fx.Layer(g, new FxSpec
            {
                Name = "mistwave", Texture = "fx_smoke_sheet", Additive = false, SheetRandomRow = 2, Burst = 10 + Mathf.RoundToInt(radius * 2f),
                LifeMin = 0.7f, LifeMax = 1f, SpeedMin = radius * 2.1f, SpeedMax = radius * 2.6f, Drag = 2.2f, SizeMin = 0.5f, SizeMax = 0.9f,
                SizeOverLife = Fx.Grow(0.6f, 1.8f), ColorA = Pal.Mist, ColorB = Pal.MistLight,
                Shape = FxShape.Ring, ShapeRadius = 0.3f, ShapeThickness = 0f, Spin = 30f, OverLife = Fx.FadeInOut(0.08f, 0.35f)
            });
            // a net of cold — fine motes hanging in the air
            Fx.Layer(g, new FxSpec
            {
                Name = "snow", Texture = "fx_glow", Burst = 18, Delay = 0.1f, LifeMin = 0.9f, LifeMax = 1.4f,
                SpeedMin = 0.1f, SpeedMax = 0.4f, Gravity = 0.05f, SizeMin = 0.025f, SizeMax = 0.05f,
                ColorA = Color.white, ColorB = Pal.Frost, Shape = FxShape.Hemisphere, ShapeRadius = Mathf.Max(0.5f, radius * 0.6f),
                Offset = new Vector3(0f, 0.6f, 0f), Noise = 0.3f, Intensity = 1.2f
            });
            // The flash range is radius + 2, so a larger snap lights a wider area.
            Fx.Flash(g, Pal.FrostLight, radius + 2f, 1.6f, 0.25f, 0f);
        }

        /// <summary>Cold Steel: an icy flash riding the blade / the fist.</summary>
        public static void ColdSteelHit(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.ColdSteelHit, A = point })) return;
            // Nothing is drawn when the root comes back null.
            GameObject g = Fx.Root("cold_steel", point);
            if (g == null) return;
            // Four fast stretched shards and a small pop make a short icy hit at the contact
            // point.
            Fx.Layer(g, new FxSpec
            {
                Name = "flecks", Texture = "fx_shard", Burst = 4, LifeMin = 0.2f, LifeMax = 0.3f, SpeedMin = 1.5f, SpeedMax = 3f,
                Drag = 2f, Gravity = 0.5f, SizeMin = 0.04f, SizeMax = 0.07f, ColorA = Pal.Frost, ColorB = Color.white,
                Shape = FxShape.Sphere, ShapeRadius = 0.05f, Render = UnityEngine.ParticleSystemRenderMode.Stretch,
                LengthScale = 1.3f, VelocityScale = 0.02f, Intensity = 1.3f
            });
            Fxh.Pop(g, Pal.Frost, 0.35f, 0.12f, 0.9f);
        }

        /// <summary>Freeze Solid: a rime briefly closing on the frozen body.</summary>
        public static void FreezeSolid(Character target, float seconds)
        {
            // FreezeSolid reads the target directly with no null check and no send step.
            Body b = Body.Of(target);
            // The ring runs from half the body radius to radius + 1.2: a body radius of 0.5 gives
            // 0.25 out to 1.7.
            FxGroundCircle.Pulse(Fx.Ground(target.transform.position), b.Radius * 0.5f, b.Radius + 1.2f, 0.4f, Pal.Frost, 0.12f, 1.3f);
            // Status visuals always get level five and last for the given seconds.
            StatusVisuals.Apply(target, Element.Frost, seconds, level: 5);
            GameObject g = Fx.Root("freeze", b.Centre, 1.4f);
            if (g == null) return;
            // Twenty-two rime shards spawn on the surface of a box from b.Box(0.9f), so the ice
            // clings around the body's outline.
            Fx.Layer(g, new FxSpec
            {
                Name = "rime", Texture = "fx_shard", Burst = 22, LifeMin = 0.4f, LifeMax = 0.7f, SpeedMin = 0.5f, SpeedMax = 1.6f,
                Drag = 2f, SizeMin = 0.06f, SizeMax = 0.12f, Spin = 200f, ColorA = Pal.Frost, ColorB = Color.white,
                Shape = FxShape.BoxShell, BoxSize = b.Box(0.9f), Intensity = 1.4f
            });
            // The pop size scales with the body (1.2 × b.Scale), and the flash range below grows
            // as 3 + radius.
            Fxh.Pop(g, Pal.FrostLight, 1.2f * b.Scale, 0.25f, 1.1f);
            Fx.Flash(g, Pal.FrostLight, 3f + b.Radius, 1.4f, 0.3f);
        }

        /// <summary>Crushing Frost's payoff: the body bursts into crystal.</summary>
        public static void Shatter(Character target, Vector3 point)
        {
            Body b = Body.Of(target);
            // The burst is centred on the body's centre, while the ground ring further down uses
            // the target's feet.
            GameObject g = Fx.Root("shatter", b.Centre, 2.2f);
            if (g == null) return;
            // Thirty-six shards leave a box shell at speed 3–7 with a strong 600 spin, and gravity
            // 1.8 makes them fall back.
            Fx.Layer(g, new FxSpec
            {
                Name = "shards", Texture = "fx_shard", Burst = 36, LifeMin = 0.6f, LifeMax = 1f, SpeedMin = 3f, SpeedMax = 7f,
                Gravity = 1.8f, SizeMin = 0.08f, SizeMax = 0.2f, Spin = 600f, ColorA = Pal.Frost, ColorB = Color.white,
                Shape = FxShape.BoxShell, BoxSize = b.Box(0.8f), Intensity = 1.5f,
                OverLife = Fx.FadeInOut(0.01f, 0.7f)
            });
            // The dust uses a slightly larger box (0.9 versus 0.8 for the shards), so it starts
            // just outside the crystals.
            Fx.Layer(g, new FxSpec
            {
                Name = "dust", Texture = "fx_glow", Burst = 30, LifeMin = 0.5f, LifeMax = 0.9f, SpeedMin = 1f, SpeedMax = 3f,
                Drag = 2f, SizeMin = 0.03f, SizeMax = 0.06f, ColorA = Color.white, ColorB = Pal.Frost,
                Shape = FxShape.BoxShell, BoxSize = b.Box(0.9f), Gravity = 0.3f, Intensity = 1.4f
            });
            // The mist puff sizes scale with b.Scale, so larger bodies give larger clouds.
            Fxh.Puff(g, Pal.Mist, 5, 0.6f * b.Scale, 1f * b.Scale, 0.9f, 1.2f, 0.1f);
            Fxh.Pop(g, Color.white, 1.6f * b.Scale, 0.18f, 1.6f);
            // The ring reaches radius + 2.5, wider than FreezeSolid's radius + 1.2, to mark the
            // heavier payoff.
            FxGroundCircle.Pulse(Fx.Ground(target.transform.position), b.Radius, b.Radius + 2.5f, 0.45f, Pal.FrostDeep, 0.2f, 1.5f);
            Fx.Flash(g, Pal.FrostLight, 5f + b.Radius, 2.6f);
        }

        /// <summary>Earthshaker: a small seismic burst, dust and a cracked patch.</summary>
        public static void Earthshaker(Character victim)
        {
            // The send path runs only for a non-null victim.
            if (victim != null)
            {
                if (FxNet.Send(new FxMsg { Id = FxId.Earthshaker, Z1 = FxNet.IdOf(victim) })) return;
            }
            // A null victim falls through the send check and is stopped here.
            if (victim == null) return;
            Body b = Body.Of(victim);
            Vector3 ground = Fx.Ground(victim.transform.position);
            GameObject g = Fx.Root("earthshaker", ground + Vector3.up * 0.05f, 2.2f);
            if (g == null) return;
            // The crack decal grows with the body: 1.2 + 1.6 × radius, so radius 0.5 gives 2.0.
            Fxh.Decal(g, "fx_crack", false, Pal.Earth, 1.2f + b.Radius * 1.6f, 1.6f, 0f, 1f, 0.5f);
            // Dust rises from a thin ring scaled by b.Scale, grows from 0.6 to 1.8 of its size and
            // is drawn non-additive.
            Fx.Layer(g, new FxSpec
            {
                Name = "dust", Texture = "fx_smoke_sheet", Additive = false, SheetRandomRow = 2, Burst = 10, LifeMin = 0.8f, LifeMax = 1.2f,
                SpeedMin = 2.2f, SpeedMax = 3f, Drag = 2.5f, SizeMin = 0.4f, SizeMax = 0.7f, SizeOverLife = Fx.Grow(0.6f, 1.8f),
                ColorA = Pal.Dust, ColorB = Pal.Dust, Shape = FxShape.Ring, ShapeRadius = 0.3f * b.Scale, ShapeThickness = 0f, Spin = 30f,
                OverLife = Fx.FadeInOut(0.08f, 0.4f)
            });
            // The pebbles are opaque dark browns with gravity 2, so they arc and drop instead of
            // glowing.
            Fx.Layer(g, new FxSpec
            {
                Name = "pebbles", Texture = "fx_shard", Additive = false, Burst = 7, LifeMin = 0.5f, LifeMax = 0.8f,
                SpeedMin = 2f, SpeedMax = 3.5f, Gravity = 2f, SizeMin = 0.05f, SizeMax = 0.1f, Spin = 500f,
                ColorA = new Color(0.28f, 0.24f, 0.2f), ColorB = new Color(0.18f, 0.15f, 0.12f),
                Shape = FxShape.Hemisphere, ShapeRadius = 0.3f, OverLife = Fx.FadeInOut(0.01f, 0.8f)
            });
        }
    }
}
