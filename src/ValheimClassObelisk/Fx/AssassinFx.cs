/*
 * Builds the particle visuals for the assassin abilities: stealth strike, shadow step, shadow
 * veil, venom hit and twist. Each public method first packs its arguments into an FxMsg for
 * FxNet.Send and returns at once when that call reports true. Otherwise it makes a root object
 * with Fx.Root, returns if that root is null, and fills it through Fx.Layer or the Fxh helpers.
 * Shadow veil is the only lasting effect here: it applies ShadowVeilBody, keeps one attachment per
 * player under the "shadow_veil" key, and routes its layers through VeilLayer so that all of them
 * fade by one ShadowVeilTune.Seen factor.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class AssassinFx
    {
        public static void StealthStrike(Vector3 point, Vector3 dir)
        {
            // The strike point travels in A and the facing in B; a true result from Send means
            // nothing is built locally.
            if (FxNet.Send(new FxMsg { Id = FxId.StealthStrike, A = point, B = dir })) return;

            GameObject root = Fx.Root("stealth_strike", point, 1.4f);
            if (root == null) return;
            // Turning the root along dir is what makes the ConeForward sparks below spray in the
            // strike direction.
            root.transform.rotation = Quaternion.LookRotation(dir);

            Fxh.Puff(root, Pal.Shadow, 4, 0.4f, 0.7f, 0.85f, 0.7f, 0.15f);
            // A single slash sprite with zero speed and fixed size and life: it stays on the point
            // for 0.18 seconds, and Fx.Grow shapes its size over that time.
            Fx.Layer(root, new FxSpec
            {
                Name      = "slash",
                Texture   = "fx_slash",
                Burst     = 1,
                LifeMin   = 0.18f, LifeMax = 0.18f,
                SpeedMin  = 0,    SpeedMax = 0,
                SizeMin   = 1.1f, SizeMax = 1.1f,
                ColorA    = Pal.Violet, ColorB = Pal.Violet,
                SizeOverLife = Fx.Grow(0.7f, 1.1f),
                OverLife  = Fx.FadeInOut(0.03f, 0.35f),
                Shape     = FxShape.Point, Intensity = 1.3f,
                MaxScreenSize = 6f,
            });
            Fxh.Sparks(root, Pal.Violet, Color.white, 8, 2f, 5f, 0.3f, 0.05f, FxShape.ConeForward, 0.05f, 0.5f, 30f);
        }

        public static void ShadowStep(Player player)
        {
            // The null check comes first because the message needs FxNet.IdOf(player); a null
            // player sends nothing and, by the next line, draws nothing.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.ShadowStep, Z1 = FxNet.IdOf(player) })) return;
            if (player == null) return;

            // The puff is raised 0.2 above the player's position and not parented to the player,
            // so it marks where the step began.
            GameObject root = Fx.Root("shadow_step", player.transform.position + Vector3.up * 0.2f, 1.6f);
            if (root == null) return;

            Fxh.Puff(root, Pal.Shadow, 3, 0.5f, 0.8f, 0.9f, 0.5f, 0.25f);
        }

        public static void ShadowVeil(Player player, float seconds)
        {
            // The message carries the player id in Z1 and the duration in F1.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.ShadowVeil, Z1 = FxNet.IdOf(player), F1 = seconds })) return;
            // A zero or negative duration builds nothing: no dive puff, no attachment, and no
            // ShadowVeilBody.Apply.
            if (player == null || seconds <= 0f) return;

            // Seen is read before ShadowVeilBody.Apply, and this single value scales the dive
            // puff, every veil layer and the eyes.
            float seen = ShadowVeilTune.Seen(player);
            ShadowVeilBody.Apply(player, seconds);

            // The dive puff's alpha is 0.85 times seen, so a seen of 0.5 gives 0.425.
            GameObject dive = Fx.Root("shadow_veil_in", player.transform.position + Vector3.up * 0.9f, 1.6f);
            if (dive != null)
                Fxh.Puff(dive, new Color(0.02f, 0f, 0.04f, 0.85f * seen), 6, 0.5f, 0.9f, 0.8f, 0.9f, 0.3f);

            // A live attachment under this key gets the new duration and the method stops there,
            // so a recast never stacks a second set of layers. The dive puff and
            // ShadowVeilBody.Apply above still run on every call.
            if (FxAttachment.Refresh(player, "shadow_veil", seconds, 1) != null) return;

            Body body = Body.Of(player);
            // The root is parented to the player at the body centre, so the looping layers move
            // with the player; the Create call below hands this root to the attachment.
            GameObject root = Fx.Root("shadow_veil", body.Centre, 0f, player.transform);
            if (root == null) return;
            FxAttachment.Create(player, "shadow_veil", seconds, 1, root);

            // This violet is shared by the ember ramp and the eyes.
            Color violet = new Color(0.62f, 0.28f, 1f);

            // The smoke box is 0.45 of the body height tall, and the offset (0.45h − h) / 2 =
            // −0.275h drops it down. With h = 2 the box is 0.9 tall and centred at −0.55, so it
            // spans −1.0 to −0.1 from the centre root and hugs the lower body.
            VeilLayer(root, new FxSpec
            {
                Name          = "hem_smoke",
                Texture       = "fx_smoke_sheet", SheetRandomRow = 2,
                Additive      = false,
                Loop          = true,
                Burst         = 6,
                Rate          = 18f,
                LifeMin       = 0.9f, LifeMax = 1.5f,
                SpeedMin      = 0f,   SpeedMax = 0.06f,
                SizeMin       = 0.3f, SizeMax = 0.55f,
                ColorA        = new Color(0.03f, 0.01f, 0.06f, 0.5f),
                ColorB        = new Color(0.01f, 0f, 0.02f, 0.42f),
                Linear        = new Vector3(0f, 0.12f, 0f),
                Noise         = 0.22f, Spin = 35f,
                Shape         = FxShape.Box,
                BoxSize       = new Vector3(body.Radius * 1.5f, body.Height * 0.45f, body.Radius * 1.5f),
                Offset        = new Vector3(0f, (body.Height * 0.45f - body.Height) * 0.5f, 0f),
                OverLife      = Fx.FadeInOut(0.25f, 0.45f),
                SizeOverLife  = Fx.Grow(0.7f, 1.35f),
            }, seen);

            // Two streams spiralling up the sides of the body in opposite directions.
            foreach (float dir in new[] { 4.2f, -3.4f })
                VeilLayer(root, new FxSpec
                {
                    Name      = "embrace",
                    Texture   = "fx_glow",
                    Additive  = false,
                    Loop      = true,
                    Burst     = 2,
                    Rate      = 2.4f,
                    LifeMin   = 1.1f, LifeMax = 1.5f,
                    SpeedMin  = 0, SpeedMax = 0,
                    SizeMin   = 0.10f, SizeMax = 0.16f,
                    ColorA    = new Color(0.02f, 0.005f, 0.04f, 0.9f),
                    ColorB    = new Color(0.07f, 0.02f, 0.13f, 0.8f),
                    OrbitalY  = dir, Radial = -0.06f,                    // rises while drawing in
                    Linear    = new Vector3(0f, 0.95f, 0f),
                    Noise     = 0.1f, NoiseFrequency = 0.8f,
                    Shape     = FxShape.Ring, ShapeRadius = body.Radius * 1.2f, ShapeThickness = 0f,
                    Offset    = new Vector3(0f, -body.Height * 0.38f, 0f),
                    OverLife  = Fx.FadeInOut(0.15f, 0.55f),
                    World     = false, TrailLife = 0.6f, TrailWidth = 1f,
                }, seen);

            // The flames sit in a box 0.30h tall, centred 0.28h above the root, so they rise over
            // the upper body while the smoke holds the hem.
            VeilLayer(root, new FxSpec
            {
                Name          = "black_flames",
                Texture       = "fx_flame_sheet", SheetTiles = 4,
                Additive      = false,
                Loop          = true,
                Burst         = 3,
                Rate          = 9f,
                LifeMin       = 0.55f, LifeMax = 0.9f,
                SpeedMin      = 0f,   SpeedMax = 0.15f,
                SizeMin       = 0.2f, SizeMax = 0.36f,
                OverLife      = Fx.Ramp(new Color(0.14f, 0.04f, 0.24f, 0.85f), new Color(0.04f, 0.01f, 0.07f, 0.75f), new Color(0f, 0f, 0f, 0f), 0.08f, 0.45f),
                SizeOverLife  = Fx.Grow(0.6f, 1.2f),
                Linear        = new Vector3(0f, 0.55f, 0f),
                Noise         = 0.45f, NoiseFrequency = 1.5f,
                Shape         = FxShape.Box,
                BoxSize       = new Vector3(body.Radius * 1.5f, body.Height * 0.30f, body.Radius * 1.3f),
                Offset        = new Vector3(0f, body.Height * 0.28f, 0f),
                Intensity     = 1.0f,
            }, seen);

            // The spawn box comes from body.Box(0.8f), so the embers scale with the body.
            VeilLayer(root, new FxSpec
            {
                Name          = "embers",
                Texture       = "fx_glow",
                Loop          = true,
                Burst         = 3,
                Rate          = 6f,
                LifeMin       = 0.5f, LifeMax = 0.9f,
                SpeedMin      = 0f,   SpeedMax = 0.1f,
                SizeMin       = 0.025f, SizeMax = 0.05f,
                OverLife      = Fx.Ramp(new Color(0.75f, 0.45f, 1f), violet, new Color(0.25f, 0.05f, 0.45f), 0.1f, 0.4f),
                Linear        = new Vector3(0f, 0.5f, 0f),
                Noise         = 0.35f, NoiseFrequency = 1.5f,
                Shape         = FxShape.Box,
                BoxSize       = body.Box(0.8f),
                Intensity     = 1.3f,
            }, seen);

            // The eyes get the same seen factor as the layers, so they fade along with them.
            ShadowVeilEyes(player, violet, seen);
        }

        // Opacity scales with how well the veil hides the player: every layer's colours are faded
        // by the same factor.
        private static ParticleSystem VeilLayer(GameObject root, FxSpec spec, float seen, int over = 0)
        {
            // Both ends of the colour range lose alpha by the same factor: with seen = 0.5, the
            // hem smoke's ColorA alpha of 0.5 becomes 0.25.
            spec.ColorA.a *= seen;
            spec.ColorB.a *= seen;
            ParticleSystem p = Fx.Layer(root, spec);
            // Draw the veil layers above the default sorting order.
            var veilRenderer = p != null ? p.GetComponent<ParticleSystemRenderer>() : null;
            // The over argument lifts a layer above ShadowVeilBody.VeilFxOrder, but every call in
            // this class leaves it at 0.
            if (veilRenderer != null) veilRenderer.sortingOrder = ShadowVeilBody.VeilFxOrder + over;
            return p;
        }

        // A pair of glowing violet eyes attached to the veiled player.
        private static void ShadowVeilEyes(Player player, Color violet, float seen)
        {
            // Add may return null, so Watch runs only when a rig was made.
            ShadowVeilEyeRig high = ShadowVeilEyeRig.Add(player, "shadow_veil_eyes", new Color(0.85f, 0.6f, 1f), violet, ShadowVeilTune.EyeSize, 2.2f, seen, 4);
            if (high != null) high.Watch(player);
        }

        public static void VenomHit(Vector3 point, Vector3 dir)
        {
            // Like the stealth strike, the point goes in A and the direction in B.
            if (FxNet.Send(new FxMsg { Id = FxId.VenomHit, A = point, B = dir })) return;

            GameObject root = Fx.Root("venom_hit", point, 1.2f);
            if (root == null) return;
            // Turning the root along dir aims the ConeForward spatter, up to 50 degrees wide,
            // along the hit.
            root.transform.rotation = Quaternion.LookRotation(dir);

            // The droplets use gravity 1.3 so they arc down, with speeds drawn from 1 to 2.4.
            Fx.Layer(root, new FxSpec
            {
                Name      = "spatter",
                Texture   = "fx_glow",
                Additive  = false, // a blot, not a light
                Burst     = 6,
                LifeMin   = 0.35f, LifeMax = 0.55f,
                SpeedMin  = 1f,  SpeedMax = 2.4f,
                Gravity   = 1.3f,
                SizeMin   = 0.035f, SizeMax = 0.065f,
                ColorA    = Pal.VenomDrop, ColorB = Pal.VenomDark,
                Shape     = FxShape.ConeForward, ConeAngle = 50f, ShapeRadius = 0.04f,
                OverLife  = Fx.FadeInOut(0.02f, 0.6f),
            });
            Fxh.Pop(root, Pal.Venom, 0.3f, 0.12f, 0.8f);
        }

        public static void Twist(Vector3 point)
        {
            // Only the point is sent, so the twist has no facing and its root is never rotated.
            if (FxNet.Send(new FxMsg { Id = FxId.Twist, A = point })) return;

            GameObject root = Fx.Root("twist", point, 1f);
            if (root == null) return;

            // Two slash sprites spin fast between venom and violet; Fx.Grow(1.1f, 0.5f) puts the
            // larger value first, the reverse of the other Grow calls here.
            Fx.Layer(root, new FxSpec
            {
                Name      = "twist",
                Texture   = "fx_slash",
                Burst     = 2,
                LifeMin   = 0.22f, LifeMax = 0.22f,
                SpeedMin  = 0,    SpeedMax = 0,
                Spin      = 900f, SizeMin = 0.65f, SizeMax = 0.75f,
                ColorA    = Pal.Venom, ColorB = Pal.Violet,
                SizeOverLife = Fx.Grow(1.1f, 0.5f),
                OverLife  = Fx.FadeInOut(0.03f, 0.4f),
                Shape     = FxShape.Point, Intensity = 1.3f,
                MaxScreenSize = 5f,
            });
            // Drag 2 slows the bubbles quickly after they leave a 0.05 sphere at 0.6 to 1.4 speed.
            Fx.Layer(root, new FxSpec
            {
                Name      = "bubbles",
                Texture   = "fx_bubble",
                Burst     = 6,
                LifeMin   = 0.3f, LifeMax = 0.5f,
                SpeedMin  = 0.6f, SpeedMax = 1.4f, Drag = 2f,
                SizeMin   = 0.04f, SizeMax = 0.07f,
                ColorA    = Pal.Venom, ColorB = Pal.VenomDrop,
                Shape     = FxShape.Sphere, ShapeRadius = 0.05f,
                Intensity = 0.9f,
            });
        }
    }
}
