using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    // Wizard and ranger effects: the arcane surge and the active auras (frost/immolation/storm/verdant).
    // Each spawns a named root and lets the Fx layers beneath it play for their own durations.

    internal static class WizardFx
    {
        /// <summary>
        /// The position of each name in this array is the aura index sent over the network (I1 in
        /// Aura), so reordering it changes what existing indices mean; an unrecognised kind is sent
        /// as -1.
        /// </summary>
        public static readonly string[] AuraKinds = { "frost", "immolation", "storm", "verdant" };

        /// <summary>ARCHMAGE surge: a point-blank flash of rising arcana around the caster as they go Full Arcana.</summary>
        public static void ArcaneSurge(Player player)
        {
            // Spawning happens here only when Send reports false; when the message goes out, this
            // call returns without drawing anything.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.ArcaneSurge, Z1 = FxNet.IdOf(player) })) return;
            // The root is parented to the player, so the surge moves with the caster.
            GameObject root = Fx.Root("arcane_surge", player.transform.position, 2.2f, player.transform);
            // Without a root none of the layers, decals or flash below can attach.
            if (root == null) return;
            // Spiral columns orbiting both ways flow up along the body while the uprush streams — additive,
            // so purely a light gesture.
            foreach (float drift in new[] { 6f, -6f })
                Fx.Layer(root, new FxSpec
                {
                    Name = "spiral", Texture = "fx_glow", Burst = 20, LifeMin = 0.8f, LifeMax = 1f,
                    SpeedMin = 0f, SpeedMax = 0f, OrbitalY = drift, SizeMin = 0.04f, SizeMax = 0.07f,
                    ColorA = Pal.Arcane, ColorB = Pal.ArcanePink,
                    Shape = FxShape.Ring, ShapeRadius = 0.55f, ShapeThickness = 0f,
                    Linear = new Vector3(0f, 1.7f, 0f), Offset = new Vector3(0f, 0.1f, 0f),
                    Intensity = 1.4f, World = false, TrailLife = 0.4f, TrailWidth = 0.9f
                });
            // The uprush rises faster than the spirals (2.4 against 1.7) and lives shorter, so it
            // leads them upward.
            Fx.Layer(root, new FxSpec
            {
                Name = "uprush", Texture = "fx_glow", Burst = 14,
                LifeMin = 0.6f, LifeMax = 0.9f, SpeedMin = 0f, SpeedMax = 0.2f,
                SizeMin = 0.03f, SizeMax = 0.05f, ColorA = Pal.ArcanePink, ColorB = Color.white,
                Shape = FxShape.Ring, ShapeRadius = 0.3f, ShapeThickness = 1f,
                Linear = new Vector3(0f, 2.4f, 0f), Offset = new Vector3(0f, 0.1f, 0f),
                Intensity = 1.5f, World = false, TrailLife = 0.3f
            });
            Fxh.Decal(root, "fx_sigil", true, Pal.Arcane, 2.4f, 1f, 90f, 1.3f, 0.5f);
            Fxh.Decal(root, "fx_ring", true, Pal.ArcanePink, 1.6f, 0.5f, 0f, 1.1f, 0.4f);
            Fx.Flash(root, Pal.Arcane, 4f, 1.6f, 0.35f, 0f);
        }

        /// <summary>The shared active-aura presentation — ARCHMAGE picks and the ranger tree pick alike.
        ///  - frost:      tinted armour outline and ice plates over the body under drifting rime and cold
        ///                haze; crystals orbit the body
        ///  - immolation: flames and embers streamed over the body, a ring of flame at the AOE edge,
        ///                orbiting fire and scorch on the ground
        ///  - storm:      lightning wings and sparks at the feet, arcs along the legs and a glowing boot band
        ///  - verdant:    hedge of drifting leaves, glowing lights over the body, pollen inside the ring,
        ///                and spiralling leaf streams
        /// A re-cast while a rig is still running refreshes the remembered lifetime instead.</summary>
        public static void Aura(Player player, string kind, float seconds = 0f, float radius = 0f)
        {
            // Written as !(seconds > 0f) so that zero, negatives and NaN all fall back to the
            // configured duration. The default argument of 0 takes this path.
            if (!(seconds > 0f)) seconds = PerkConfig.ARCHMAGE_AURA_DURATION_v;
            // Frost and storm are body-bound; immolation and verdant size their rings from config.
            if (!(radius > 0f))
                radius = kind == "immolation" ? PerkConfig.IMMOLATION_AURA_RADIUS_v
                    : kind == "verdant" ? PerkConfig.VERDANT_AURA_RADIUS_v : 0f;
            // Seconds and radius are resolved before sending, so peers receive the caster's values
            // rather than falling back to their own config.
            if (player != null && FxNet.Send(new FxMsg
                { Id = FxId.Aura, Z1 = FxNet.IdOf(player), I1 = Array.IndexOf(AuraKinds, kind), F1 = seconds, F2 = radius }))
                return;
            // Kinds are matched by exact string; a kind outside AuraKinds draws nothing locally.
            if (kind == "frost") { FrostArmor(player, seconds); return; }
            if (kind == "immolation") { Immolation(player, seconds, radius); return; }
            if (kind == "storm") { Stormstride(player, seconds); return; }
            if (kind == "verdant") Verdant(player, seconds, radius);
        }

        // Glacial armour: an ice outline and frost plates on the body, melted away when the rig retires.
        private static void FrostArmor(Player player, float seconds)
        {
            // Begin gives null while a rig for this status is still running. A re-cast then only
            // extends the attachment and builds no second rig.
            GameObject rig = FxAuraRig.Begin(player, "SE_FrostArmor", seconds);
            if (rig == null)
            {
                // The attachment is kept one second longer than the rig, using the same slot 1
                // that Stormstride passes to Create.
                FxAttachment.Refresh(player, "frostarmor", seconds + 1f, 1); // still running: extend the tint's life
                return;
            }
            FxAttachment.Stop(player, "frostarmor"); // a still-fading previous set melts now, underneath this one
            FxOutline.Attach(player, "frostarmor", new Color(0.2f, 0.5f, 1f), new Color(0.82f, 0.96f, 1f),
                1.1f, 0.4f, heartbeat: false);
            FrostPlates plates = FrostPlates.Add(player);
            // Retired is assigned, not added to, so this is the only retirement hook on the frost
            // rig. Another assignment would drop the outline removal and the melt.
            rig.GetComponent<FxAuraRig>().Retired = () =>
            {
                FxOutline.Remove(player, "frostarmor");
                // FrostPlates.Add may give null, and Melt is only called when it did not.
                if (plates != null) plates.Melt();
            };
            // Frozen surface: glints racing over the body, cold haze rolling off it and drifting flakes.
            BodySpots frost = AuraLift.Body(rig, player, "frostarmor", seconds, "SE_FrostArmor", AuraTune.FrostSpots);
            AuraLift.Stream(frost, new FxSpec
            {
                Name = "glints", Texture = "fx_spark", ColorA = Color.white, ColorB = Pal.Frost,
                OverLife = Fx.FadeInOut(0.2f, 0.5f, default(Color?)), Intensity = 1.6f
            }, 120, AuraTune.FrostGlintRate, 0.04f, 0.09f, 0.2f, 0.45f, Vector3.zero, 0.015f, 0.06f);
            AuraLift.Stream(frost, new FxSpec
            {
                Name = "cold", Texture = "fx_smoke_sheet", Additive = false, SheetRandomRow = 2,
                ColorA = Pal.Mist, ColorB = Pal.MistLight, Spin = 20f, Noise = 0.15f,
                SizeOverLife = Fx.Grow(0.6f, 1.5f), OverLife = Fx.FadeInOut(0.25f, 0.5f, default(Color?))
            }, 90, AuraTune.FrostColdRate, 0.18f, 0.32f, 1.1f, 1.7f, new Vector3(0f, -0.28f, 0f), 0.04f, 0.06f, 0.05f, 0f, 0f);
            AuraLift.Stream(frost, new FxSpec
            {
                Name = "flakes", Texture = "fx_glow", ColorA = Color.white, ColorB = Pal.Frost,
                Gravity = 0.15f, Noise = 0.25f, OverLife = Fx.FadeInOut(0.15f, 0.6f, default(Color?)), Intensity = 1.2f
            }, 80, 0.3f, 0.015f, 0.03f, 0.9f, 1.4f, new Vector3(0f, -0.15f, 0f), 0.05f, 0.08f, 0.1f, 0.2f, 0f);
            // Crystals orbit the body — two rings at staggered heights, turning in opposite directions.
            foreach (Vector3 ring in new[] { new Vector3(0.74f, 1.05f, 1.6f), new Vector3(0.6f, 0.5f, -1.2f) })
                Fx.Layer(rig, new FxSpec
                {
                    Name = "crystals", Texture = "fx_shard", Loop = true, Burst = 0,
                    Rate = AuraTune.FrostShardRate,
                    LifeMin = 1.3f, LifeMax = 1.9f, SpeedMin = 0f, SpeedMax = 0f,
                    OrbitalY = ring.z,
                    SizeMin = 0.1f, SizeMax = 0.2f, Spin = 90f,
                    ColorA = Pal.Frost, ColorB = Color.white,
                    Shape = FxShape.Ring, ShapeRadius = ring.x, ShapeThickness = 0.15f,
                    Offset = new Vector3(0f, ring.y, 0f), OverLife = Fx.FadeInOut(0.25f, 0.6f, default(Color?)),
                    Intensity = 1.4f, World = false
                });
            Fx.Layer(rig, new FxSpec
            {
                Name = "mist", Texture = "fx_smoke_sheet", Additive = false, SheetRandomRow = 2, Loop = true,
                Burst = 0, Rate = 10f, LifeMin = 1.4f, LifeMax = 2f, SpeedMin = 0.25f, SpeedMax = 0.45f,
                SizeMin = 0.28f, SizeMax = 0.46f, SizeOverLife = Fx.Grow(0.7f, 1.6f), ColorA = Pal.Mist, ColorB = Pal.MistLight,
                Shape = FxShape.Ring, ShapeRadius = 0.5f, ShapeThickness = 0f, Spin = 20f,
                Offset = new Vector3(0f, 0.32f, 0f), OverLife = Fx.FadeInOut(0.2f, 0.5f, default(Color?))
            });
            // Burst 1 shows a crack at once; at Rate 0.9 the first looped crack would otherwise
            // take about 1.1 s to appear. The horizontal billboard lays it flat on the ground.
            Fx.Layer(rig, new FxSpec
            {
                Name = "rime", Texture = "fx_crack", Loop = true, Burst = 1, Rate = 0.9f,
                LifeMin = 2.2f, LifeMax = 2.8f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 1.9f, SizeMax = 2.4f, ColorA = new Color(0.7f, 0.88f, 1f, 0.5f), ColorB = new Color(0.85f, 0.95f, 1f, 0.4f),
                OverLife = Fx.FadeInOut(0.3f, 0.6f, default(Color?)), Shape = FxShape.Point,
                Render = ParticleSystemRenderMode.HorizontalBillboard, MaxScreenSize = 50f,
                Offset = new Vector3(0f, 0.05f, 0f), Intensity = 0.9f, World = false
            });
            // A flickering cold light lives under the aura rig.
            FxFlickerLight.Add(rig, Pal.FrostLight, 3.2f, 0.55f, 0.12f);
        }

        private static void Immolation(Player player, float seconds, float radius)
        {
            GameObject rig = FxAuraRig.Begin(player, "SE_ImmolationAura", seconds);
            if (rig == null)
            {
                FxAttachment.Refresh(player, "immolation", seconds + 1f, 1); // still running: extend the tint's life
                return;
            }
            FxAttachment.Stop(player, "immolation"); // a draining previous set sheds now, as the new one lands
            // Local reads the live radius; a remote player's aura takes its peer's spawn-time radius.
            FxAuraRig.Ring(rig, player == Player.m_localPlayer ? (Func<float>)(() => PerkConfig.IMMOLATION_AURA_RADIUS_v) : () => radius, Pal.FireMid, AuraTune.FireRingWidth);

            // This one gradient is shared by the body flames, embers, edge flames, tongues and
            // orbit, so a change here recolours all of them.
            Gradient fire = Fx.Ramp(Pal.FireCore, Pal.FireMid, Pal.FireEnd, 0.12f, 0.5f);

            // Body fire — flames streamed over the body spots, arms included.
            BodySpots burn = AuraLift.Body(rig, player, "immolation", seconds, "SE_ImmolationAura", AuraTune.FireSpots, AuraLift.OnArms);
            // Flame size spans 0.8 to 1.25 times FireFlameSize. With a size of 0.4 that gives 0.32
            // to 0.5.
            AuraLift.Stream(burn, new FxSpec
            {
                Name = "body_flames", Texture = "fx_flame_sheet", SheetTiles = 4, RotationMin = 0f,
                RotationMax = 0f, OverLife = fire, SizeOverLife = Fx.PopShrink(), Intensity = 1.3f
            }, 200, AuraTune.FireFlameRate, AuraTune.FireFlameSize * 0.8f, AuraTune.FireFlameSize * 1.25f,
                0.3f, 0.5f, new Vector3(0f, 0.45f, 0f), 0.01f, 0.05f, 0.04f, 0f, 0.3f);
            // Embers drift up off the body in the same current.
            AuraLift.Stream(burn, new FxSpec
            {
                Name = "body_embers", Texture = "fx_glow", TrailLife = 0.3f, Noise = 0.5f, NoiseFrequency = 1.6f,
                NoiseCurl = true, OverLife = fire, Intensity = 1.6f
            }, 120, 0.5f, 0.02f, 0.04f, 0.6f, 1f, new Vector3(0f, 1f, 0f), 0.02f, 0.05f, 0.08f, 0.15f, 0f);

            // Embers drifting up off the ground around the body.
            Fx.Layer(rig, new FxSpec
            {
                Name = "embers", Texture = "fx_glow", Loop = true, Burst = 0, Rate = AuraTune.FireEmbers * radius, LifeMin = 1f, LifeMax = 1.7f,
                SpeedMin = 0f, SpeedMax = 0.1f, SizeMin = 0.035f, SizeMax = 0.065f,
                ColorA = Pal.FireCore, ColorB = Pal.FireMid, Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 1f,
                Linear = new Vector3(0f, 0.8f, 0f), Noise = 0.5f, NoiseCurl = true,
                Offset = new Vector3(0f, 0.1f, 0f), Intensity = 1.5f, TrailLife = 0.3f
            });

            // A ring of flames pinned to the ground at the AOE and tongues leaping from it — additive, not
            // the smoke sheets, so the radius reads as the fire's bare edge.
            Fx.Layer(rig, new FxSpec
            {
                Name = "edge_flames", Texture = "fx_flame_sheet", SheetTiles = 4, Loop = true, Burst = 0, Rate = AuraTune.FireEdgeFlames * radius, LifeMin = 0.45f, LifeMax = 0.75f,
                SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.4f, SizeMax = 0.7f, RotationMin = 0f, RotationMax = 0f,
                OverLife = fire, SizeOverLife = Fx.PopShrink(),
                Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 0f,
                Linear = new Vector3(0f, 0.4f, 0f), Offset = new Vector3(0f, 0.18f, 0f), Intensity = 1.2f
            });
            // Edge rates scale with radius so that density along the ring stays even. A radius of
            // 6 emits twice what a radius of 3 does, and a radius of 0 emits nothing. Unlike the
            // ring, these layers keep the radius they were spawned with.
            Fx.Layer(rig, new FxSpec
            {
                Name = "edge_tongues", Texture = "fx_flame_sheet", SheetTiles = 4, Loop = true, Burst = 0, Rate = AuraTune.FireEdgeTongues * radius, LifeMin = 0.6f, LifeMax = 0.9f,
                SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.8f, SizeMax = 1.2f, RotationMin = 0f, RotationMax = 0f,
                OverLife = fire, SizeOverLife = Fx.PopShrink(),
                Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 0f,
                Linear = new Vector3(0f, 0.7f, 0f), Offset = new Vector3(0f, 0.35f, 0f), Intensity = 1.1f
            });
            // An orbit of fire around the body and scorch on the ground, both inside the ring.
            Fx.Layer(rig, new FxSpec
            {
                Name = "orbit_fire", Texture = "fx_glow", Loop = true, Burst = 2, Rate = 5f, LifeMin = 1.5f, LifeMax = 2.1f,
                SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.1f, SizeMax = 0.16f,
                OverLife = fire, OrbitalY = 1.9f, Noise = 0.15f,
                Shape = FxShape.Ring, ShapeRadius = radius * 0.55f, ShapeThickness = 0.1f,
                Offset = new Vector3(0f, 0.9f, 0f), Intensity = 1.5f, World = false, TrailLife = 0.5f
            });
            // Scorch size follows the radius, spread over a filled disc of 0.55 times the radius.
            // For radius 4 that is 2.4 to 3.4 across, within 2.2 of the centre, so it stays inside
            // the ring.
            Fx.Layer(rig, new FxSpec
            {
                Name = "scorch", Texture = "fx_crack", Loop = true, Burst = 2, Rate = 1.2f, LifeMin = 2f,
                LifeMax = 2.6f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = radius * 0.6f, SizeMax = radius * 0.85f,
                ColorA = new Color(1f, 0.42f, 0.1f, 0.3f), ColorB = new Color(1f, 0.28f, 0.05f, 0.22f),
                OverLife = Fx.FadeInOut(0.3f, 0.6f, default(Color?)), Shape = FxShape.Ring, ShapeRadius = radius * 0.55f,
                ShapeThickness = 1f, Render = ParticleSystemRenderMode.HorizontalBillboard, MaxScreenSize = 50f,
                Offset = new Vector3(0f, 0.05f, 0f), Intensity = 0.6f, World = false
            });
            // The immolation light lives under the aura rig rather than its own bolt.
            FxFlickerLight.Add(rig, Pal.FireLight, radius + 2f, 0.95f, 0.4f);
        }

        // STORM_STRIDE: lightning wings over the boots, ankle arcs, and the boot-band glow worn as an
        // outline. Re-cast refreshes in place, so rapid re-casts extend the rig rather than stack copies.
        private static void Stormstride(Player player, float seconds)
        {
            GameObject rig = FxAuraRig.Begin(player, "SE_Stormstride", seconds);
            if (rig == null)
            {
                FxAttachment.Refresh(player, "stormstride", seconds + 1f, 1);
                return;
            }
            FxAttachment.Stop(player, "stormstride");
            // Duration seconds + 1f and slot 1 must match the Refresh call above, so that a
            // re-cast extends this same attachment.
            FxAttachment att = FxAttachment.Create(player, "stormstride", seconds + 1f, 1, rig);
            // The watched hash comes from the same status name passed to Begin. Both strings must
            // change together.
            att.Watch("SE_Stormstride".GetStableHashCode());
            // Crackle is gated on the stride's own attachment rather than on the rig.
            FxCrackle.Add(rig, player, att, Pal.StormCore, width: 0.03f, minGap: 0.15f, maxGap: 0.35f);

            Transform body = player.transform;
            // These bone paths must match the player armature. Transform.Find gives null when a
            // path is missing.
            Transform lShin = body.Find("Visual/Armature/Hips/LeftUpLeg/LeftLeg/LeftFoot");
            Transform rShin = body.Find("Visual/Armature/Hips/RightUpLeg/RightLeg/RightFoot");
            // Side -1 is the left foot and +1 the right; StormWing flips the x of its offsets by
            // this sign.
            StormWing(rig, body, lShin, -1f);
            StormWing(rig, body, rShin, 1f);
            StormFoot(rig, body, lShin);
            StormFoot(rig, body, rShin);

            // The boot band glows as an outline material on the worn boots while the stride runs.
            if (FxAssets.BandOutline != null)
            {
                // The boot band is optional. It is skipped when the material asset is not loaded
                // or when the attachment fails.
                FxOutline band = FxOutline.AttachMaterial(player, "stormboots", FxAssets.BandOutline);
                if (band != null)
                {
                    rig.AddComponent<BandFloor>().Bind(band, body);
                    // Only set when the band attached, so the outline is removed exactly when the
                    // rig retires. This is the rig's only Retired hook.
                    rig.GetComponent<FxAuraRig>().Retired = () => FxOutline.Remove(player, "stormboots");
                }
            }

            // The main kick underfoot: a ring of stretched sparks around the feet.
            Fx.Layer(rig, new FxSpec
            {
                Name = "kick", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 22f, LifeMin = 0.2f, LifeMax = 0.35f,
                SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 0.03f, SizeMax = 0.05f,
                ColorA = Pal.StormCore, ColorB = Pal.Storm, Shape = FxShape.Ring, ShapeRadius = 0.35f,
                ShapeThickness = 0f, Offset = new Vector3(0f, 0.15f, 0f), Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 1f, VelocityScale = 0.06f, Gravity = 0.4f, Intensity = 1.4f
            });
            // Lightning along the legs: a shimmer of bright glints plus occasional bolts, spread over the
            // leg spots and gated on the stride's attachment.
            BodySpots storm = AuraLift.Spots(rig, player, att, AuraTune.StormSpots, AuraLift.OnLegs);
            AuraLift.Stream(storm, new FxSpec
            {
                Name = "leg_glints", Texture = "fx_spark", ColorA = Color.white, ColorB = Pal.StormCore,
                OverLife = Fx.FadeInOut(0.1f, 0.5f, default(Color?)), Intensity = 2f
            }, 120, AuraTune.StormGlintRate, 0.08f, 0.16f, 0.06f, 0.14f, Vector3.zero, 0.015f, 0.06f);
            AuraLift.Stream(storm, new FxSpec
            {
                Name = "leg_arcs", Texture = "fx_bolt", ColorA = Color.white, ColorB = Pal.StormCore,
                OverLife = Fx.FadeInOut(0.1f, 0.4f, default(Color?)), Intensity = 2.2f
            }, 80, AuraTune.StormArcRate, 0.2f, 0.34f, 0.05f, 0.1f, Vector3.zero, 0.03f, 0.05f);
            // Bolts jumping from the ground under the run, plus the spark collar at the ankles, dancing
            // around the feet — all additive.
            Fx.Layer(rig, new FxSpec
            {
                Name = "ground_arcs", Texture = "fx_bolt", Loop = true, Burst = 0, Rate = AuraTune.StormGroundArcs,
                LifeMin = 0.07f, LifeMax = 0.14f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.7f, SizeMax = 1.3f,
                ColorA = Color.white, ColorB = Pal.Storm, Shape = FxShape.Ring, ShapeRadius = 0.3f, ShapeThickness = 1f,
                Render = ParticleSystemRenderMode.HorizontalBillboard, MaxScreenSize = 50f,
                Offset = new Vector3(0f, 0.05f, 0f), OverLife = Fx.FadeInOut(0.1f, 0.4f, default(Color?)),
                Intensity = 1.8f, World = false
            });
            Fx.Layer(rig, new FxSpec
            {
                Name = "ankle_ring", Texture = "fx_glow", Loop = true, Burst = 4, Rate = 14f, LifeMin = 0.35f,
                LifeMax = 0.5f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.03f, SizeMax = 0.05f,
                ColorA = Pal.StormCore, ColorB = Pal.Storm, OrbitalY = 7f,
                Shape = FxShape.Ring, ShapeRadius = 0.34f, ShapeThickness = 0f,
                Offset = new Vector3(0f, 0.22f, 0f), Intensity = 1.6f, World = false, TrailLife = 0.6f
            });
            // The storm light has a fixed range because the stride has no radius.
            FxFlickerLight.Add(rig, Pal.Storm, 2.6f, 0.6f, 0.6f);
        }

        // One wing: a lightning wing mesh following the boot, with crackle inside its own volume.
        private static void StormWing(GameObject root, Transform body, Transform foot, float side)
        {
            // With side -1 the offsets become (-0.07, 0.1, -0.04) and (-0.65, 0, -0.75), a mirror
            // of the right wing.
            GameObject wing = FootFollower.Create(root, "storm_wing", body, foot,
                new Vector3(side * 0.07f, 0.1f, -0.04f), new Vector3(side * 0.65f, 0f, -0.75f));
            StormWingMesh.Add(wing);
            // Crackle inside the wing's own volume: zigzag travelling sparks (Box shape in the emitter's
            // local frame, carried along) with stretched tails.
            Fx.Layer(wing, new FxSpec
            {
                Name = "crackle", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 26f, LifeMin = 0.06f,
                LifeMax = 0.12f, SpeedMin = 0.6f, SpeedMax = 1.2f, SizeMin = 0.01f, SizeMax = 0.018f,
                ColorA = Color.white, ColorB = Pal.StormCore, Shape = FxShape.Box,
                BoxSize = new Vector3(0.02f, 0.22f, 0.22f), Offset = new Vector3(0f, 0.12f, 0.1f),
                Render = ParticleSystemRenderMode.Stretch, LengthScale = 2.5f, VelocityScale = 0.05f,
                Noise = 1.2f, NoiseFrequency = 5f, World = false, Intensity = 2f
            });
        }

        // Per-foot glow, spark shower and streak: emitters riding the foot bone.
        private static void StormFoot(GameObject root, Transform body, Transform foot)
        {
            GameObject clamp = BoneFollower.Create(root, "storm_foot", body, foot,
                new Vector3(0f, 0.05f, 0.04f), Vector3.zero);
            Fx.Layer(clamp, new FxSpec
            {
                Name = "glow", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 12f, LifeMin = 0.22f,
                LifeMax = 0.3f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.32f, SizeMax = 0.42f,
                ColorA = Pal.Storm, ColorB = Pal.StormCore, Shape = FxShape.Point, World = false, Intensity = 1.7f,
                OverLife = Fx.FadeInOut(0.2f, 0.5f, default(Color?))
            });
            Fx.Layer(clamp, new FxSpec
            {
                Name = "sparks", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 20f, LifeMin = 0.12f,
                LifeMax = 0.25f, SpeedMin = 0.6f, SpeedMax = 1.4f, SizeMin = 0.015f, SizeMax = 0.03f,
                ColorA = Pal.StormCore, ColorB = Pal.Storm, Shape = FxShape.Sphere, ShapeRadius = 0.08f,
                Render = ParticleSystemRenderMode.Stretch, LengthScale = 1.5f, VelocityScale = 0.05f,
                Gravity = 0.3f, Intensity = 1.5f
            });
            // The streak rate comes from AuraTune so it can be tuned together with the other storm
            // rates.
            Fx.Layer(clamp, new FxSpec
            {
                Name = "streak", Texture = "fx_glow", Loop = true, Burst = 0, Rate = AuraTune.StormStreakRate, LifeMin = 0.28f,
                LifeMax = 0.4f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.1f, SizeMax = 0.16f,
                ColorA = Pal.StormCore, ColorB = Pal.Storm, SizeOverLife = Fx.Grow(1f, 0.15f),
                OverLife = Fx.FadeInOut(0.05f, 0.3f, default(Color?)), Shape = FxShape.Point, Intensity = 1.3f
            });
        }

        // Verdant aura: a hedge of leaves at the ring, loose leaves falling inside it, leaf streams
        // spiralling around the body, pollen drifting up, a soft halo, lights over the body and a warm light.
        private static void Verdant(Player player, float seconds, float radius)
        {
            GameObject rig = FxAuraRig.Begin(player, "SE_VerdantAura", seconds);
            if (rig == null)
            {
                FxAttachment.Refresh(player, "verdant", seconds + 1f, 1); // still running: extend the tint's life
                return;
            }
            FxAttachment.Stop(player, "verdant"); // a draining previous set sheds now, as the new one lands
            // The ring mirrors the immolation setup: live radius locally, spawn-time radius for a peer.
            FxAuraRig.Ring(rig, player == Player.m_localPlayer ? (Func<float>)(() => PerkConfig.VERDANT_AURA_RADIUS_v) : () => radius, Pal.Verdant, AuraTune.VerdantRingWidth);

            // Shared as the second colour of the hedge, loose leaves and spiral so the foliage
            // reads as one set.
            Color vein = new Color(0.55f, 0.8f, 0.3f, 0.95f);
            // Non-additive, so the leaves draw as solid shapes rather than glow. The rate scales
            // with radius like the immolation edge.
            Fx.Layer(rig, new FxSpec
            {
                Name = "hedge", Texture = "fx_leaf", Additive = false, Loop = true, Burst = 0, Rate = AuraTune.LeafHedge * radius,
                LifeMin = 1.6f, LifeMax = 2.6f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 0.18f, SizeMax = 0.3f, RotationMin = -25f, RotationMax = 25f, Spin = 12f,
                ColorA = Pal.Leaf, ColorB = vein, Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 0f,
                Linear = new Vector3(0f, 0.06f, 0f), Noise = 0.12f,
                Offset = new Vector3(0f, 0.14f, 0f), OverLife = Fx.FadeInOut(0.2f, 0.6f, default(Color?)),
                SizeOverLife = Fx.Grow(0.4f, 1f)
            });
            // Leaves start 2.4 above the disc and fall at 0.75 per second. Over a 2 to 3 s life
            // they drop 1.5 to 2.25, so they fade out just above the ground.
            Fx.Layer(rig, new FxSpec
            {
                Name = "leaves", Texture = "fx_leaf", Additive = false, Loop = true, Burst = 0, Rate = 3f * radius, LifeMin = 2f, LifeMax = 3f,
                SpeedMin = 0.05f, SpeedMax = 0.2f, SizeMin = 0.12f, SizeMax = 0.18f, Spin = 120f,
                ColorA = Pal.Leaf, ColorB = vein, Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 1f,
                Linear = new Vector3(0.15f, -0.75f, 0.05f), Noise = 0.4f,
                Offset = new Vector3(0f, 2.4f, 0f), OverLife = Fx.FadeInOut(0.15f, 0.75f, default(Color?))
            });
            // Burst 3 puts leaves in the spiral at once. World false keeps the orbit centred on
            // the player as they move.
            Fx.Layer(rig, new FxSpec
            {
                Name = "spiral", Texture = "fx_leaf", Additive = false, Loop = true, Burst = 3, Rate = AuraTune.LeafSpiral, LifeMin = 2.2f,
                LifeMax = 2.9f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.1f, SizeMax = 0.16f, Spin = 160f,
                ColorA = Pal.Leaf, ColorB = vein, OrbitalY = 2.4f,
                Linear = new Vector3(0f, 0.6f, 0f), Shape = FxShape.Ring, ShapeRadius = 0.75f, ShapeThickness = 0.2f,
                Offset = new Vector3(0f, 0.15f, 0f), OverLife = Fx.FadeInOut(0.15f, 0.7f, default(Color?)),
                World = false
            });
            Fx.Layer(rig, new FxSpec
            {
                Name = "pollen", Texture = "fx_glow", Loop = true, Burst = 0, Rate = AuraTune.Pollen * radius, LifeMin = 1.4f, LifeMax = 2.2f,
                SpeedMin = 0f, SpeedMax = 0.05f, SizeMin = 0.03f, SizeMax = 0.07f,
                ColorA = Pal.Verdant, ColorB = Color.white, Shape = FxShape.Ring, ShapeRadius = radius, ShapeThickness = 1f,
                Linear = new Vector3(0f, 0.45f, 0f), Noise = 0.5f, NoiseCurl = true,
                Offset = new Vector3(0f, 0.1f, 0f), Intensity = 1.2f, TrailLife = 0.22f
            });
            // A halo of slow soft pulses around the body, additive so they carry their own light instead
            // of veiling the figure.
            Fx.Layer(rig, new FxSpec
            {
                Name = "halo", Texture = "fx_glow", Loop = true, Burst = 1, Rate = 2.5f, LifeMin = 1.2f, LifeMax = 1.5f,
                SpeedMin = 0f, SpeedMax = 0f, SizeMin = 1.5f, SizeMax = 1.9f,
                ColorA = new Color(0.5f, 1f, 0.38f, 0.22f), ColorB = new Color(0.7f, 1f, 0.5f, 0.16f),
                Shape = FxShape.Point, Offset = new Vector3(0f, 1f, 0f),
                OverLife = Fx.FadeInOut(0.35f, 0.5f, default(Color?)), Intensity = 0.6f, World = false
            });
            AuraLift.Stream(AuraLift.Body(rig, player, "verdant", seconds, "SE_VerdantAura", 22), new FxSpec
            {
                Name = "lights", Texture = "fx_glow", ColorA = Pal.Verdant, ColorB = Color.white, Noise = 0.3f,
                OverLife = Fx.FadeInOut(0.2f, 0.6f, default(Color?)), Intensity = 1.3f
            }, 80, 0.35f, 0.02f, 0.04f, 0.8f, 1.3f, new Vector3(0f, 0.25f, 0f), 0.02f, 0.06f, 0.05f, 0.1f, 0f);
            // The light reaches one unit past the ring; with radius 5 the range is 6.
            FxFlickerLight.Add(rig, Pal.Verdant, radius + 1f, 0.5f, 0.1f);
        }

        // Fire visual on a target for an immolation tick, applied as a regular status.
        public static void Burn(Character target) => StatusVisuals.Apply(target, Element.Fire, -1f, 1, true);

        // A ground ring expanding from the caster at the immolation pulse and burning out.
        public static void ImmolationPulse(Player player, float radius)
        {
            // The radius travels as F1. The ring grows from 0.9 to 1.0 times it; for radius 5 that
            // is 4.5 to 5.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.ImmolationPulse, Z1 = FxNet.IdOf(player), F1 = radius })) return;
            FxGroundCircle.Pulse(Fx.Ground(player.transform.position), radius * 0.9f, radius, 0.5f, Pal.FireMid, 0.12f, 1f, 0f);
        }

        // A burst of green at the verdant aura pulse plus a short vine lifeline from the caster to each
        // healed friend. Source is the caster.
        public static void VerdantPulse(Player player, List<Character> healed)
        {
            // The healed characters travel as ids alongside the caster, so peers can draw the same
            // lifelines.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.VerdantPulse, Z1 = FxNet.IdOf(player), Many = FxNet.Ids(healed) })) return;
            // A null root only skips the burst; the lifelines below are still drawn.
            GameObject root = Fx.Root("verdant_pulse", player.transform.position, 1f, player.transform);
            if (root != null)
                Fx.Layer(root, new FxSpec
                {
                    Name = "mend", Texture = "fx_glow", Burst = 8, LifeMin = 0.5f, LifeMax = 0.55f,
                    SpeedMin = 0f, SpeedMax = 0f, Radial = -1.6f,
                    SizeMin = 0.04f, SizeMax = 0.06f, ColorA = Pal.Verdant, ColorB = Color.white,
                    Shape = FxShape.Sphere, ShapeRadius = 0.9f, ShapeThickness = 0f,
                    Offset = new Vector3(0f, 1.1f, 0f), Intensity = 1.2f
                });
            // A null list is allowed: the burst plays and no lifelines are drawn.
            if (healed == null) return;
            foreach (Character friend in healed)
            {
                // Null entries and the caster are skipped, so there is no line from the caster to
                // itself.
                if (friend == null || friend == player) continue;
                // The line runs from 1.1 above the caster to 60% of the friend's height. A friend
                // 1.8 tall gets 1.08, roughly level with the caster's end.
                FxLifeLine.Play(player.transform, Vector3.up * 1.1f, friend.transform,
                    Vector3.up * (Body.Of(friend).Height * 0.6f), Pal.Verdant, 0.5f, 0.4f, null);
            }
        }
    }
}
