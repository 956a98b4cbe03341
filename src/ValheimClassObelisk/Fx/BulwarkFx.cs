using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    // FX for the BULWARK class — the guardian. Signature: GOLD. Its
    // counter-punishes — Perfect Guard, Thorns, the empowered hit, the Reverb
    // burst — flash gold and amber, with dust and an earth-toned crack.
    internal static class BulwarkFx
    {
        /// <summary>
        /// Flat unit direction from the player to the attacker. It falls back to the player's
        /// facing when there is no attacker, or when the attacker is almost straight above or below
        /// (horizontal length under about 0.03). The player must not be null.
        /// </summary>
        static Vector3 Toward(Player player, Character attacker)
        {
            var d = attacker != null
                ? attacker.transform.position - player.transform.position
                : player.transform.forward;
            d.y = 0f;
            return d.sqrMagnitude > 0.001f ? d.normalized : player.transform.forward;
        }

        // Perfect Guard: a gold ward and sparks in front of the chest, facing the attacker.
        public static void PerfectGuard(Player player, Character attacker)
        {
            // Only the two network ids travel, and peers resolve both characters from them.
            if (player != null &&
                FxNet.Send(new FxMsg { Id = FxId.PerfectGuard, Z1 = FxNet.IdOf(player), Z2 = FxNet.IdOf(attacker) })) return;
            var forward = Toward(player, attacker);
            // At chest height 1.15 and 0.7 ahead toward the attacker, so the ward sits between the
            // two.
            var at = player.transform.position + Vector3.up * 1.15f + forward * 0.7f;
            var root = Fx.Root("perfect_guard", at, lifeSeconds: 1.2f);
            if (root == null) return;
            // Turns the ward and the forward-cone sparks toward the attacker. Toward never returns
            // a zero vector, so LookRotation always has a direction.
            root.transform.rotation = Quaternion.LookRotation(forward);
            Fx.Layer(root, new FxSpec
            {
                Name = "ward", Texture = "fx_hex", Burst = 1,
                LifeMin = 0.32f, LifeMax = 0.32f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 1.3f, SizeMax = 1.3f, RotationMin = 0f, RotationMax = 0f,
                ColorA = Pal.Gold, ColorB = Pal.Gold,
                SizeOverLife = Fx.Grow(0.8f, 1.15f), OverLife = Fx.FadeInOut(0.02f, 0.35f),
                Shape = FxShape.Point, Intensity = 1.3f, MaxScreenSize = 6f,
            });
            Fxh.Sparks(root, Color.white, Pal.Gold, 14, 2.5f, 5f, 0.35f, 0.05f,
                FxShape.ConeForward, 0.1f, 1f, 55f);
            Fx.Flash(root, Pal.Amber, 3f, 1.4f, 0.2f);
        }

        // Empowered hit: an amber ring and gold sparks at `point`, the hit position.
        public static void EmpoweredHit(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.EmpoweredHit, A = point })) return;
            var root = Fx.Root("guard_empowered", point, lifeSeconds: 1f);
            if (root == null) return;
            Fx.Layer(root, new FxSpec
            {
                Name = "impact", Texture = "fx_ring", Burst = 1,
                LifeMin = 0.2f, LifeMax = 0.2f, SpeedMin = 0f, SpeedMax = 0f,
                SizeMin = 1.2f, SizeMax = 1.2f, ColorA = Pal.Amber, ColorB = Pal.Amber,
                SizeOverLife = Fx.Grow(0.3f, 1f), OverLife = Fx.FadeInOut(0.02f, 0.3f),
                Shape = FxShape.Point, Intensity = 1.3f, MaxScreenSize = 5f,
            });
            Fxh.Sparks(root, Pal.Gold, Pal.Amber, 8, 2f, 4f, 0.3f, 0.04f, FxShape.Sphere,
                0.05f, 0.6f, 30f);
        }

        // Thorns: bronze barbs stab from the shield to the attacker, a counter spark
        // at their centre.
        public static void Thorns(Player player, Character attacker)
        {
            // Both parties resolve by Character ZDO id on every peer.
            if (player != null && attacker != null &&
                FxNet.Send(new FxMsg { Id = FxId.Thorns, Z1 = FxNet.IdOf(player), Z2 = FxNet.IdOf(attacker) })) return;
            // Needed here because the attacker's centre is the barbs' target.
            if (attacker == null) return;
            var forward = Toward(player, attacker);
            var from = player.transform.position + Vector3.up * 1.15f + forward * 0.6f;
            var to = attacker.GetCenterPoint();
            // The proc animation: the shield's spikes pulse out toward the attacker.
            // The barbs then travel that distance to the target: travel time ≈
            // distance ÷ 15, so far attackers take longer and point-blank counters snap.
            ShieldSpikes.Play(player, forward);
            var delta = to - from;
            float distance = delta.magnitude;
            // Under 0.1 m there is no flight to show, and a near-zero delta would leave
            // LookRotation without a direction.
            if (distance < 0.1f) return;
            // 15 is the barb speed. For example, 3 m gives 0.2 s, 0.6 m gives 0.04 raised to 0.06,
            // and 9 m gives 0.6 capped at 0.5. At the cap, barbs fly about 7.5 m.
            float travel = Mathf.Clamp(distance / 15f, 0.06f, 0.5f);

            var root = Fx.Root("thorns", from, lifeSeconds: 1.2f);
            if (root == null) return;
            // Barb speed runs from 14.25 to 15.75 around the 15 used for travel. With life fixed
            // at travel, they fade close to the target.
            root.transform.rotation = Quaternion.LookRotation(delta);
            // A small volley of stretched bronze-to-gold barbs.
            Fx.Layer(root, new FxSpec
            {
                Name = "barbs", Texture = "fx_shard", Burst = 5,
                LifeMin = travel, LifeMax = travel,
                SpeedMin = 15f * 0.95f,
                SpeedMax = 15f * 1.05f,
                SizeMin = 0.06f, SizeMax = 0.09f,
                ColorA = Pal.Bronze, ColorB = Pal.Gold, Shape = FxShape.ConeForward, ConeAngle = 6f,
                ShapeRadius = 0.15f, Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 2.5f, VelocityScale = 0.02f, Intensity = 1.4f,
                OverLife = Fx.FadeInOut(0.05f, 0.9f),
            });
            // The counter-spark at the strike, delayed to land as the barb does.
            var spike = Fx.Root("thorns_hit", to, lifeSeconds: 1f);
            if (spike != null)
            {
                Fx.Layer(spike, new FxSpec
                {
                    Name = "sparks", Texture = "fx_glow", Burst = 6, Delay = travel,
                    LifeMin = 0.15f, LifeMax = 0.25f, SpeedMin = 1.5f, SpeedMax = 3f,
                    SizeMin = 0.03f, SizeMax = 0.05f, ColorA = Pal.Bronze, ColorB = Color.white,
                    Render = ParticleSystemRenderMode.Stretch, LengthScale = 1f,
                    VelocityScale = 0.05f, Shape = FxShape.Sphere, ShapeRadius = 0.1f,
                    Intensity = 1.4f,
                });
            }
        }

        // "Reverb Charged" armed: a gold glow at the hand and an amber shield that hold while the SE is up.
        public static void ReverbCharged(Player player)
        {
            if (player != null &&
                FxNet.Send(new FxMsg { Id = FxId.ReverbCharged, Z1 = FxNet.IdOf(player) })) return;
            // The arming flash: a charge pulse on the ground (the held glow via FxAttachment).
            FxGroundCircle.Pulse(Fx.Ground(player.transform.position), 0.3f, 1.3f, 0.4f, Pal.Amber,
                0.1f, 1.2f);
            // The "reverb" key, count 1 and 600 s must match the Create call below.
            // ClearReverbCharge stops the attachment under the same key.
            if (FxAttachment.Refresh(player, "reverb", 600f, 1) != null) return; // already holding
            var anchor = Fxh.Hand(player);
            var root = Fx.Root("reverb_charged", anchor.position, 0f, anchor);
            if (root == null) return;
            var attachment = FxAttachment.Create(player, "reverb", 600f, 1, root);
            // Keyed by the status effect's stable name hash. The shield below watches the same
            // hash.
            attachment.Watch("SE_ReverbCharged".GetStableHashCode());
            // The shield's amber escalates (push + bolder outline) while charged.
            var shield = FxOutline.AttachShield(player, "reverb_shield",
                new Color(0.9f, 0.45f, 0.05f, 0.5f), new Color(1f, 0.8f, 0.3f, 1f), 1.6f, 1.1f);
            if (shield != null)
            {
                shield.SetFloat("_Push", 0.012f);
                shield.Watch("SE_ReverbCharged".GetStableHashCode(),
                    600f);
            }
            Fx.Layer(root, new FxSpec
            {
                Name = "hum", Texture = "fx_glow", Loop = true, Burst = 0, Rate = 7f,
                LifeMin = 0.6f, LifeMax = 0.9f, SpeedMin = 0f, SpeedMax = 0f, OrbitalY = 3f,
                SizeMin = 0.03f, SizeMax = 0.05f, ColorA = Pal.Amber, ColorB = Pal.Gold,
                Shape = FxShape.Ring, ShapeRadius = 0.35f, ShapeThickness = 0f,
                Linear = new Vector3(0f, 0.15f, 0f), Intensity = 1.3f,
            });
        }

        // Drops a held Reverb charge without the burst: stops the hand glow and the
        // amber shield that ReverbCharged raised.
        internal static void CancelReverbCharge(Player player)
        {
            // A null player sends and clears nothing. When FxNet takes the message, peers handle
            // the clear; otherwise this client does.
            if (player == null || FxNet.Send(new FxMsg { Id = FxId.ReverbCancelled, Z1 = FxNet.IdOf(player) })) return;
            ClearReverbCharge(player);
        }

        /// <summary>
        /// These keys must match ReverbCharged: the attachment "reverb" and the outline
        /// "reverb_shield".
        /// </summary>
        static void ClearReverbCharge(Player player)
        {
            FxAttachment.Stop(player, "reverb");
            FxOutline.Remove(player, "reverb_shield");
        }

        // Reverb: a ground wavefront in an arc with a forward gust, and a gold
        // ward flashing just ahead of the hand.
        public static void Reverb(Player player, Vector3 forward, float range, float arcDegrees)
        {
            if (player != null && FxNet.Send(new FxMsg
                    { Id = FxId.Reverb, Z1 = FxNet.IdOf(player), B = forward, F1 = range, F2 = arcDegrees })) return;
            // The burst consumes the charge, so the held glow and the amber shield stop before the
            // wave draws.
            ClearReverbCharge(player);
            forward.y = 0f;
            // Flattened to the ground plane. A zero or near-vertical forward falls back to the
            // player's facing, so LookRotation below always has a direction.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;
            // The cones take half the arc. For example, a 90° arc gives 45° sparks, a 40.5° dust
            // cone and a 38.25° streak cone, so the dust and streaks stay inside it.
            float half = arcDegrees * 0.5f;

            var at = Fx.Ground(player.transform.position);
            // The outer arc spans the full angle and range. The inner one spans 80% of the angle
            // and 75% of the range, so range 8 gives 6.
            FxGroundCircle.ArcPulse(at, forward, arcDegrees, 0.6f, range, 0.5f, Pal.Amber, 0.3f, 1.5f);
            FxGroundCircle.ArcPulse(at, forward, arcDegrees * 0.8f, 0.3f, range * 0.75f, 0.45f, Pal.Gold,
                0.12f, 1.2f, 0.08f);

            // The gold hex flip and a spark fan just ahead of the hand.
            var hand = Fxh.Hand(player);
            // Placed 0.25 ahead of the hand along the flattened forward.
            var load = Fx.Root("reverb_shield", hand.position + forward * 0.25f,
                lifeSeconds: 1f);
            if (load != null)
            {
                load.transform.rotation = Quaternion.LookRotation(forward);
                Fx.Layer(load, new FxSpec
                {
                    Name = "ward", Texture = "fx_hex", Burst = 1, LifeMin = 0.3f,
                    LifeMax = 0.3f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 1.4f,
                    SizeMax = 1.4f, RotationMin = 0f, RotationMax = 0f,
                    ColorA = Pal.Gold, ColorB = Pal.Gold,
                    SizeOverLife = Fx.Grow(0.7f, 1.4f), OverLife = Fx.FadeInOut(0.02f, 0.4f),
                    Shape = FxShape.Point, Intensity = 1.4f, MaxScreenSize = 6f,
                });
                Fxh.Sparks(load, Color.white, Pal.Gold, 16, 4f, 8f, 0.3f, 0.05f,
                    FxShape.ConeForward, 0.2f, 1.4f, half);
                Fx.Flash(load, Pal.Amber, 4f, 2.2f, 0.3f);
            }

            // The wavefront itself.
            var root = Fx.Root("reverb", at + Vector3.up * 0.08f + forward * 0.5f,
                lifeSeconds: 2.5f);
            // The hand ward above has already drawn when this root comes back null.
            if (root == null) return;
            // Dust count is 14 + round(2 × range), so range 5 gives 24. Streak speed runs from
            // range/0.42 to range/0.36 over 0.35–0.45 s, which covers roughly 0.83× to 1.25×
            // range. For example, range 6 gives 14.3–16.7 m/s.
            root.transform.rotation = Quaternion.LookRotation(forward);
            // The sweep: dust smears spread across the arc.
            Fx.Layer(root, new FxSpec
            {
                Name = "dustwave", Texture = "fx_smoke_sheet", Additive = false,
                SheetRandomRow = 2, Burst = 14 + Mathf.RoundToInt(range * 2f),
                LifeMin = 0.8f, LifeMax = 1.1f,
                SpeedMin = range * 2.1f, SpeedMax = range * 2.6f, Drag = 2.2f,
                SizeMin = 0.6f, SizeMax = 1.0f, SizeOverLife = Fx.Grow(0.6f, 2f),
                ColorA = Pal.Dust, ColorB = Pal.Dust, Shape = FxShape.ConeForward,
                ConeAngle = half * 0.9f, ShapeRadius = 0.3f, Spin = 30f,
                OverLife = Fx.FadeInOut(0.06f, 0.35f),
            });
            // Gold streaks riding the arc.
            Fx.Layer(root, new FxSpec
            {
                Name = "streaks", Texture = "fx_glow", Burst = 26, LifeMin = 0.35f,
                LifeMax = 0.45f, SpeedMin = range / 0.42f, SpeedMax = range / 0.36f,
                SizeMin = 0.05f, SizeMax = 0.08f, ColorA = Pal.Gold, ColorB = Pal.Amber,
                Shape = FxShape.ConeForward, ConeAngle = half * 0.85f, ShapeRadius = 0.25f,
                Render = ParticleSystemRenderMode.Stretch, LengthScale = 4f,
                VelocityScale = 0.03f, Intensity = 1.4f, Offset = new Vector3(0f, 0.35f, 0f),
                OverLife = Fx.FadeInOut(0.02f, 0.6f),
            });
            // The crack left in the ground.
            Fxh.Decal(root, "fx_crack", false, Pal.Earth, 2.2f, 1.4f,
                intensity: 1f, throb: 0.5f);
        }
    }
}
