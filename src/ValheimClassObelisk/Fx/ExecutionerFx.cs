/*
 * Builds the executioner visuals: the rending drips that follow the player, rend claw marks,
 * hemorrhage and bleed-tick blood spurts, and the execute finisher. Each effect method first hands
 * an FxMsg to FxNet.Send and builds locally only when that call returns false. Rending Edge and
 * Hemorrhage pass the lasting part to helpers: FxAttachment with BloodEdge, and
 * StatusVisuals.Bleed. Rend, the bleed tick and execute are one-shot roots made with Fx.Root and
 * filled by Fx.Layer. Blood colours come from Blood.Of(target), and a look that does not bleed
 * skips both the spurt and the lasting bleed.
 */
using System;
using UnityEngine;
using HarmonyLib;
using ValheimClassObelisk;

namespace ValheimClassObelisk.Fx
{
    internal static class ExecutionerFx
    {
        // Upper bound on the particles in a single hemorrhage spurt.
        private const int SpurtMost = 20;

        // The lasting read of Rending Edge: blood drips that follow the player while the
        // rending status is active.
        public static void RendingEdge(Player player, float seconds)
        {
            // The player id and the duration travel in Z1 and F1; a null player sends nothing.
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.RendingEdge, Z1 = FxNet.IdOf(player), F1 = seconds })) return;
            // Unlike the other effects in this class, this one also checks Fx.Enabled before doing
            // any local work.
            if (player == null || !Fx.Enabled) return;

            // An existing "rending_drips" attachment only gets the new duration, so repeated casts
            // keep a single drip set.
            if (FxAttachment.Refresh(player, "rending_drips", seconds, 1) != null) return;

            // The root is parented to the player at its position, so the drips follow the player.
            GameObject root = Fx.Root("rending_drips", player.transform.position, 0f, player.transform);
            if (root == null) return;
            // The new attachment is given the hash of the rending status through Watch, and
            // BloodEdge.Build then fills the root for this player.
            FxAttachment.Create(player, "rending_drips", seconds, 1, root)
                .Watch(RendingStatus);
            BloodEdge.Build(root, player);
        }

        // Debug helper: shows the rending status and its drips on the local player and reports
        // what the blood edge built.
        public static string DebugEdge()
        {
            // This runs on the local player only; it returns "no player" when there is none.
            Player player = Player.m_localPlayer;
            if (player == null) return "no player";
            ExecutionerBuffVisibility.ShowRendingRhythm(player, 15, 15, 30f);
            // If Send takes this call, nothing is built, and LastReport then holds whatever an
            // earlier build left.
            RendingEdge(player, 30f);
            return BloodEdge.LastReport;
        }

        /// <summary>
        /// The hash is computed once from the status name with the game's stable string hash.
        /// Static initialisation sets it before RendingEdge first reads it.
        /// </summary>
        private static readonly int RendingStatus = "SE_RendingRhythm".GetStableHashCode();

        // --- Rend ---
        // Stacks show as claw marks that grow with the count. At full stacks a perpendicular second
        // claw crosses the first.
        public static void Rend(Vector3 point, int stacks, int max)
        {
            // The stack count and the maximum travel in I1 and I2.
            if (FxNet.Send(new FxMsg { Id = FxId.Rend, A = point, I1 = stacks, I2 = max })) return;

            GameObject root = Fx.Root("rend", point, 1f);
            if (root == null) return;

            // The size grows by 0.15 per stack with no cap: 0 stacks give 0.45, 3 give 0.9, and 5
            // give 1.2.
            float size = 0.45f + 0.15f * stacks;
            // Random lean so successive marks don't line up.
            float lean = UnityEngine.Random.Range(-25f, 25f);

            Fx.Layer(root, new FxSpec
            {
                Name      = "claw",
                Texture   = "fx_claw",
                Burst     = 1,
                LifeMin   = 0.24f, LifeMax = 0.24f,
                SpeedMin  = 0, SpeedMax = 0,
                SizeMin   = size, SizeMax = size,
                RotationMin = lean,
                RotationMax = lean,
                ColorA    = Pal.Rend, ColorB = Pal.Rend,
                SizeOverLife = Fx.Grow(0.8f, 1.05f),
                OverLife  = Fx.FadeInOut(0.02f, 0.4f),
                Shape     = FxShape.Point,
                Intensity = 1.3f,
                MaxScreenSize = 5f,
            });

            // Full stacks: the perpendicular claw and a pop.
            if (stacks >= max)
            {
                // This layer matches the first claw except for the 0.05 delay and the rotation.
                // Reusing lean + 90 keeps the pair perpendicular whatever lean was drawn.
                Fx.Layer(root, new FxSpec
                {
                    Name      = "claw_cross",
                    Texture   = "fx_claw",
                    Burst     = 1,
                    Delay     = 0.05f,       // a beat after the stroke it crosses
                    LifeMin   = 0.24f, LifeMax = 0.24f,
                    SpeedMin  = 0, SpeedMax = 0,
                    SizeMin   = size, SizeMax = size,
                    RotationMin = lean + 90f,
                    RotationMax = lean + 90f,
                    ColorA    = Pal.Rend, ColorB = Pal.Rend,
                    SizeOverLife = Fx.Grow(0.8f, 1.05f),
                    OverLife  = Fx.FadeInOut(0.02f, 0.4f),
                    Shape     = FxShape.Point,
                    Intensity = 1.3f,
                    MaxScreenSize = 5f,
                });
                // The pop uses the execute red, which sets full stacks apart from a normal rend.
                Fxh.Pop(root, Pal.ExecuteRed, 0.8f, 0.15f, 1f);
            }
        }

        // --- Hemorrhage ---
        // An opening cut with new bleed stacks: a spurt now, then the lasting bleed visual on the target.
        public static void Hemorrhage(Character target, Vector3 point, int stacks, float seconds, bool heavy = false, float puncture = 0f, Vector3 direction = default)
        {
            // The message carries the target id, hit point, direction, stacks, duration, the heavy
            // flag and puncture, so the bleed call below gets the same inputs.
            if (target != null && FxNet.Send(new FxMsg { Id = FxId.Hemorrhage, Z1 = FxNet.IdOf(target), A = point, B = direction, I1 = stacks, F1 = seconds, Flag = heavy, F2 = puncture })) return;

            BloodLook look = Blood.Of(target);
            if (!look.Bleeds) return;

            Vector3 origin = point;
            BodyAnchors.Anchor anchor;
            // The spurt moves to a body anchor only when puncture is positive, effects are enabled
            // and BodyAnchors.Strike finds one; otherwise it starts at the hit point.
            if (puncture > 0f && Fx.Enabled && BodyAnchors.Strike(target, point, direction, out anchor)) origin = BodyAnchors.Point(anchor);
            GameObject root = Fx.Root("hemorrhage", origin, 1.4f);
            // The burst is min(6 + stacks, SpurtMost): 3 stacks give 9 particles, and 14 or more
            // give 20. A null root skips only the spurt, not the bleed call.
            if (root != null)
                Fx.Layer(root, new FxSpec
                {
                    Name      = "spurt",
                    Texture   = "fx_glow",
                    Additive  = false,
                    Burst     = Mathf.Min(6 + stacks, SpurtMost),
                    LifeMin   = 0.4f, LifeMax = 0.7f,
                    SpeedMin  = 1.2f,  SpeedMax = 2.8f,
                    Gravity   = 1.4f,
                    SizeMin   = 0.05f, SizeMax = 0.09f,
                    ColorA    = look.Bright, ColorB = look.Dark,
                    Shape     = FxShape.Sphere, ShapeRadius = 0.05f,
                    OverLife  = Fx.FadeInOut(0.02f, 0.6f),
                    Intensity = 1.4f,
                });

            // The bleed visual gets the original hit point, not the anchor origin used for the
            // spurt.
            StatusVisuals.Bleed(target, seconds, stacks, heavy, puncture, point, direction);
        }

        // A bleed tick: one or more spurts from the wound, more and stronger as the stacks grow.
        public static void BleedTick(Character target, int stacks)
        {
            if (target != null && FxNet.Send(new FxMsg { Id = FxId.BleedTick, Z1 = FxNet.IdOf(target), I1 = stacks })) return;

            BloodLook look = Blood.Of(target);
            if (target == null || !look.Bleeds) return;

            Body body = Body.Of(target);
            // BleedLook may replace the stack count, and both the spurt count and the strength
            // below use this value.
            stacks = BodyStatusFx.BleedLook(target, stacks);
            // Secondary spurts appear as the bleed deepens.
            float strong = Mathf.Clamp01((stacks - 1) / 14f);
            // With 1 stack, strong is 0 and there is one spurt. With 6 stacks, strong is 5/14 ≈
            // 0.36 and there are two spurts of 10 particles. With 12, there are three spurts, and
            // from 15 stacks strong stays at 1.
            int spurts = 1 + (stacks >= 6 ? 1 : 0) + (stacks >= 12 ? 1 : 0);

            for (int i = 0; i < spurts; i++)
            {
                Vector3 point, normal;
                // With no wound point, a random surface point is used, and its normal points
                // outward from the body centre.
                if (!BodyStatusFx.WoundPoint(target, out point, out normal))
                {
                    point = body.SurfacePoint();
                    normal = (point - body.Centre).normalized;
                }
                GameObject root = Fx.Root("bleed_tick", point, 1.2f);
                // A null root ends the whole tick, so any remaining spurts are dropped.
                if (root == null) return;

                // Face the flow out of the wound.
                if (normal.sqrMagnitude > 0.001f) root.transform.rotation = Quaternion.LookRotation(normal);

                // Speed tops out at 1.6 + 1.2 × strong and the particle size follows body.Scale,
                // so large bodies bleed larger drops.
                Fx.Layer(root, new FxSpec
                {
                    Name      = "spurt",
                    Texture   = "fx_glow",
                    Additive  = false,
                    Burst     = 7 + Mathf.RoundToInt(8f * strong),
                    LifeMin   = 0.35f, LifeMax = 0.6f,
                    SpeedMin  = 0.8f + 0f,          SpeedMax = 1.6f + 1.2f * strong,
                    Gravity   = 1.4f,
                    SizeMin   = 0.04f * body.Scale, SizeMax = 0.07f * body.Scale,
                    ColorA    = look.Bright, ColorB = look.Dark,
                    Shape     = FxShape.ConeForward, ConeAngle = 35f, ShapeRadius = 0.03f,
                    OverLife  = Fx.FadeInOut(0.02f, 0.6f),
                    Intensity = 1.4f,
                });
            }
        }

        // --- Execute ---
        // A finisher burst: a double-cut and a scarlet puff.
        public static void Execute(Vector3 point)
        {
            // Only the point is sent; the strokes' angles are rolled wherever the effect is built.
            if (FxNet.Send(new FxMsg { Id = FxId.Execute, A = point })) return;

            GameObject root = Fx.Root("execute", point, 1.4f);
            if (root == null) return;

            // Two crossing strokes, one beat apart.
            for (int i = 0; i < 2; i++)
            {
                // Stroke 0 sits at 45 degrees and stroke 1 at 135, each jittered by up to ±10, so
                // the two cross close to a right angle.
                float rot = 45f + 90f * (i % 2) + UnityEngine.Random.Range(-10f, 10f);
                Fx.Layer(root, new FxSpec
                {
                    Name      = "cut" + i,
                    Texture   = "fx_slash",
                    Burst     = 1,
                    Delay     = 0.04f * i,
                    LifeMin   = 0.2f, LifeMax = 0.2f,
                    SpeedMin  = 0, SpeedMax = 0,
                    SizeMin   = 1.3f, SizeMax = 1.3f,
                    RotationMin = rot,
                    RotationMax = rot,
                    ColorA    = Pal.ExecuteRed, ColorB = Pal.ExecuteRed,
                    SizeOverLife = Fx.Grow(0.75f, 1.1f),
                    OverLife  = Fx.FadeInOut(0.03f, 0.35f),
                    Shape     = FxShape.Point, Intensity = 1.3f,
                    MaxScreenSize = 6f,
                });
            }

            // The scarlet burst.
            Fx.Layer(root, new FxSpec
            {
                Name      = "burst",
                Texture   = "fx_glow",
                Additive  = false,
                Burst     = 12,
                LifeMin   = 0.4f, LifeMax = 0.7f,
                SpeedMin  = 1.5f,  SpeedMax = 3.5f,
                Gravity   = 1.4f,
                SizeMin   = 0.04f, SizeMax = 0.08f,
                ColorA    = Pal.Blood, ColorB = Pal.BloodDark,
                Shape     = FxShape.Sphere, ShapeRadius = 0.08f,
                OverLife  = Fx.FadeInOut(0.02f, 0.6f),
            });

            // The flash closes the finisher in the same execute red as the strokes.
            Fx.Flash(root, Pal.ExecuteRed, 2.5f, 1.1f, 0.15f);        // red flash
        }
    }
}
