using Jotunn.Managers;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    // FX for the BRAWLER class — the "iron fist" fighter.
    //
    // Colour grammar for this file: fire for Rage and its roar, spirit amber for
    // the fist impact, gold for the combo finisher's shockwave.
    internal static class BrawlerFx
    {
        // Ember + flare puff at the impact point.
        public static void SpiritHit(Vector3 point)
        {
            // When FxNet takes the message, peers draw the impact, so this client stops here;
            // otherwise it draws locally.
            if (FxNet.Send(new FxMsg { Id = FxId.SpiritHit, A = point })) return;
            var root = Fx.Root("iron_fist", point, lifeSeconds: 1.4f);
            if (root == null) return;

            Fx.Layer(root, new FxSpec
            {
                Name = "wisps", Texture = "fx_glow", Burst = 7,
                LifeMin = 0.45f, LifeMax = 0.75f, SpeedMin = 0.6f, SpeedMax = 1.4f,
                Drag = 2f, SizeMin = 0.06f, SizeMax = 0.12f,
                ColorA = Pal.Spirit, ColorB = Color.white,
                Noise = 0.8f, NoiseFrequency = 2.5f, Linear = new Vector3(0f, 0.4f, 0f),
                SizeOverLife = Fx.Grow(1f, 0.3f),
                Shape = FxShape.Sphere, ShapeRadius = 0.08f, Intensity = 1.2f,
            });
            Fx.Layer(root, new FxSpec
            {
                Name = "ring", Texture = "fx_ring", Burst = 1,
                LifeMin = 0.18f, LifeMax = 0.18f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.7f, SizeMax = 0.7f,
                ColorA = Pal.Spirit, ColorB = Pal.Spirit,
                SizeOverLife = Fx.Grow(0.35f, 1f), OverLife = Fx.FadeInOut(0.03f, 0.3f),
                Shape = FxShape.Point, Intensity = 1.2f, MaxScreenSize = 4f,
            });
        }

        // Rage aura — fire the Brawler's fists/body catch while Rage is up. Long-running,
        // so it's an attachment that is refreshed rather than respawned while Rage holds;
        // the eye rig collapses the moment the attachment stops.
        public static void RageAura(Player player, float seconds)
        {
            // Refresh only finds the attachment that Create makes under the same "rage" key and
            // count of 1, so the two calls must stay in step.
            if (FxAttachment.Refresh(player, "rage", seconds, 1) != null) return;

            var chest = Body.Of(player);
            // Lifetime is 0 here and the root tracks the player; the only duration given is the
            // seconds passed to the attachment below.
            var root = Fx.Root("rage", chest.Centre, 0f, player.transform);
            if (root == null) return;
            var attachment = FxAttachment.Create(player, "rage", seconds, 1, root);

            var deep = new Color(1f, 0.45f, 0.08f);
            var core = new Color(1f, 0.12f, 0.04f);
            // Shared by the body flames and both fist flames, so all of the fire fades through the
            // same colours.
            var flame = Fx.Ramp(new Color(1f, 0.75f, 0.35f), core, new Color(0.35f, 0f, 0f), 0.12f, 0.5f);

            // One pass anchors the surface FX to the body.
            BodySpots pts = AuraLift.Spots(root, player, attachment);

            // Molten rage cracks cover the skin.
            BodyStatusFx.CrackSkin(
                pts, player, "rage",
                new Color(0.9f, 0.1f, 0.02f), new Color(1f, 0.5f, 0.14f),
                AuraTune.RageCrackCover, AuraTune.RageSpots,
                AuraTune.RageCrackIntensity, AuraTune.RageCrackThrob, 1.25f);

            // === The rage, riding the body (capped surface streams) ==================
            // Molten embers with trails, curl-noised so the rising sparks tangle
            // instead of converging.
            AuraLift.Stream(pts, new FxSpec
            {
                Name = "embers", Texture = "fx_glow", TrailLife = 0.35f,
                Noise = 0.6f, NoiseFrequency = 2f, NoiseCurl = true,
                OverLife = Fx.Ramp(Pal.FireCore, deep, new Color(0.4f, 0.02f, 0f), 0.15f, 0.5f),
                Intensity = 1.6f,
            }, 240, AuraTune.RageEmberRate, 0.025f, 0.05f, 0.6f, 1f,
               new Vector3(0f, 1.1f, 0f), 0.02f, 0.05f, 0.08f, 0.2f);
            AuraLift.Stream(pts, new FxSpec
            {
                Name = "flames", Texture = "fx_flame_sheet", SheetTiles = 4,
                RotationMin = 0f, RotationMax = 0f,
                OverLife = flame, SizeOverLife = Fx.PopShrink(), Intensity = 1.2f,
            }, 160, AuraTune.RageFlameRate, 0.12f, 0.2f, 0.3f, 0.5f,
               new Vector3(0f, 0.5f, 0f), 0.01f, 0.05f, 0.04f, 0f, 0.3f);
            // A low red haze — a few soft puffs, no big disc in the way.
            AuraLift.Stream(pts, new FxSpec
            {
                Name = "haze", Texture = "fx_smoke_sheet", SheetRandomRow = 2,
                ColorA = new Color(1f, 0.1f, 0.03f, 0.18f),
                ColorB = new Color(0.8f, 0.05f, 0f, 0.12f),
                Spin = 40f, Intensity = 0.8f,
                OverLife = Fx.FadeInOut(0.2f, 0.5f),
            }, 60, 0.12f, 0.3f, 0.5f, 0.8f, 1.2f,
               new Vector3(0f, 0.35f, 0f), 0.05f, 0.06f, 0.05f, 0f, 0f);

            // === Molten fists — flames on the fighter's hands ========================
            foreach (var bone in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand })
            {
                // A hand bone can be missing. That hand is skipped and the other still burns.
                var arm = AuraLift.Bone(player, bone);
                if (arm == null) continue;
                // Group "rage_fist" — each anchor follows its hand bone.
                var anchor = BoneFollower.Create(root, "rage_fist", player.transform, arm);
                Fx.Layer(anchor, new FxSpec
                {
                    Name = "fist_flames", Texture = "fx_flame_sheet", SheetTiles = 4,
                    Loop = true, Burst = 0, Rate = AuraTune.RageFistFlames,
                    LifeMin = 0.22f, LifeMax = 0.36f, SpeedMin = 0f, SpeedMax = 0.1f,
                    SizeMin = 0.14f, SizeMax = 0.22f,
                    RotationMin = 0f, RotationMax = 0f,
                    OverLife = flame, SizeOverLife = Fx.PopShrink(),
                    Linear = new Vector3(0f, 0.6f, 0f),
                    Shape = FxShape.Sphere, ShapeRadius = 0.05f, Intensity = 1.3f,
                });
                Fx.Layer(anchor, new FxSpec
                {
                    Name = "fist_glow", Texture = "fx_glow",
                    Loop = true, Burst = 0, Rate = 12f,
                    LifeMin = 0.18f, LifeMax = 0.24f, SpeedMin = 0f, SpeedMax = 0f,
                    SizeMin = 0.26f, SizeMax = 0.34f, ColorA = deep, ColorB = core,
                    Shape = FxShape.Point, World = false, Intensity = 1.1f,
                    OverLife = Fx.FadeInOut(0.2f, 0.5f),
                });
            }

            // Furnace eyes — a glowing pair on the head, held while the aura runs.
            var eyes = ShadowVeilEyeRig.Add(player, "rage_eyes",
                new Color(1f, 0.75f, 0.3f), new Color(1f, 0.2f, 0.04f),
                AuraTune.RageEyeSize, 2.4f, 1f);
            // The lambda holds this call's attachment. The null check keeps it from throwing when
            // Create gave nothing back, and a null attachment means the eyes go at once.
            if (eyes != null) eyes.WatchWhile(player, () => attachment != null && !attachment.Stopping);

            // Both take the root, so they follow the player with the rest of the aura.
            RagePulse.Add(root, player, attachment);
            FxFlickerLight.Add(root, core, 3.5f, 0.9f, 0.5f);
        }

        // One-shot "Brawler's Rage" cast flourish; the sustained aura is RageAura's.
        public static void RageRoar(Player player)
        {
            // Drawn on this client only, because this method makes no FxNet.Send call. The ground
            // point is taken under the player's feet.
            var at = Fx.Ground(player.transform.position);
            var core = new Color(1f, 0.15f, 0.05f);
            FxGroundCircle.Pulse(at, 0.3f, 3.6f, 0.5f, core, 0.3f, 1.7f);
            FxGroundCircle.Pulse(at, 0.3f, 2.2f, 0.4f, new Color(1f, 0.5f, 0.15f), 0.14f, 1.3f,
                0.12f);

            // Raised 0.1 above the ground point that the pulses use.
            var root = Fx.Root("rage_roar", at + Vector3.up * 0.1f, 3.2f);
            // The ground pulses have already played, so they still show when no root is made.
            if (root == null) return;

            // Magma pillars, heat decal, scorch puff.
            Fxh.Sparks(root, Pal.FireCore, new Color(1f, 0.2f, 0.05f), 44, 3f, 7f, 0.7f, 0.07f,
                FxShape.Hemisphere, 0.4f, 1.1f, 30f);
            Fxh.Decal(root, "fx_crack", true, new Color(1f, 0.28f, 0.06f), 3.2f, 2.6f,
                intensity: 1.3f, throb: 0.75f);
            Fxh.Puff(root, new Color(0.25f, 0.1f, 0.08f, 0.5f), 10, 0.5f, 0.9f, 0.9f, 2.2f, 0.3f);
            Fx.Layer(root, new FxSpec
            {
                Name = "uprush", Texture = "fx_glow", Burst = 26, LifeMin = 0.6f, LifeMax = 1f,
                SpeedMin = 2f, SpeedMax = 4.5f, SizeMin = 0.03f, SizeMax = 0.06f,
                ColorA = Pal.FireCore, ColorB = core, Shape = FxShape.ConeUp, ConeAngle = 14f,
                ShapeRadius = 0.3f, Drag = 1.2f, TrailLife = 0.4f, Intensity = 1.6f,
            });
            Fx.Flash(root, core, 5f, 2.6f, 0.35f);
        }


        // === ComboFinisher FX (networked) ==========================================
        // The combo's deliberate spectacle: a flat golden SHOCKWAVE expanding outward
        // from the impact, fanned spark shards flung forward, a low dust puff. The
        // call goes through FxNet, so the hit is broadcast and each client renders
        // it locally.

        public static void ComboFinisher(Vector3 point, Vector3 dir)
        {
            // Both point and dir travel in the message, so peers get the same fan direction.
            if (FxNet.Send(new FxMsg { Id = FxId.Combo, A = point, B = dir })) return;
            var root = Fx.Root("combo", point, lifeSeconds: 1.2f);
            if (root == null) return;
            // The forward-cone shards follow the root's forward, so dir decides where they fly. A
            // zero dir gives Unity's zero look-vector warning and the identity rotation.
            root.transform.rotation = Quaternion.LookRotation(dir);

            var gold = new Color(1f, 0.86f, 0.62f);
            // The shockwave: one flat gold ring, growing in a fixed quarter second
            // while fading.
            Fx.Layer(root, new FxSpec
            {
                Name = "shock", Texture = "fx_ring", Burst = 1,
                LifeMin = 0.22f, LifeMax = 0.22f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 1.6f, SizeMax = 1.6f, ColorA = gold, ColorB = gold,
                SizeOverLife = Fx.Grow(0.25f, 1f), OverLife = Fx.FadeInOut(0.02f, 0.3f),
                Shape = FxShape.Point, Intensity = 1.4f, MaxScreenSize = 6f,
            });
            // Fanned shards thrown along the swing.
            Fxh.Sparks(root, Color.white, gold, 14, 3f, 6.5f, 0.38f, 0.05f,
                FxShape.ConeForward, 0.05f, 0.8f, 40f);
            Fxh.Puff(root, new Color(0.45f, 0.42f, 0.38f, 0.4f), 3, 0.4f, 0.6f, 0.5f, 0.8f, 0.1f);
            Fx.Flash(root, gold, 2.5f, 1f, 0.12f);
        }
    }
}
