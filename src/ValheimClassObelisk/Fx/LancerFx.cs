using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class LancerFx
    {
        /// <summary>
        /// Storm mark catching the struck body — the same crackle as the other storm marks, but
        /// in the lance's gold–blue palette.
        /// </summary>
        public static void StormHit(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.LancerStorm, A = point })) return;
            StormFx.Crackle(point, Pal.GoldStormCore, Pal.GoldStorm);
        }

        /// <summary>Orb of Discharge: a bolt from the sky and a small pulse, in the lance's gold palette.</summary>
        public static void Discharge(Vector3 point)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.LancerDischarge, A = point })) return;
            StormFx.Discharge(point, Pal.GoldStormCore, Pal.GoldStorm);
        }

        /// <summary>
        /// The spear coming home: a life-line from where it struck back to the keeper's hand,
        /// with a gather burst when it arrives.
        /// </summary>
        public static void SpearReturn(Vector3 from, Player player)
        {
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.SpearReturn, A = from, Z1 = FxNet.IdOf(player) })) return;
            Transform hand = Fxh.Hand(player, true);
            // The gather burst is spawned from the callback at the arrival point it reports, not
            // at the strike point.
            FxLifeLine.Play(null, from, hand, Vector3.zero, Pal.GoldStormCore, 0.35f, 0.8f, at =>
            {
                GameObject g = Fx.Root("spear_caught", at, 0.8f);
                if (g != null)
                {
                    Fxh.Pop(g, Pal.GoldStorm, 0.45f, 0.15f, 1.3f);
                    Fxh.Sparks(g, Pal.GoldStormCore, Pal.GoldStorm, 6, 1f, 2.2f, 0.25f, 0.03f, FxShape.Sphere, 0.05f, 0.6f);
                }
            });
        }

        /// <summary>Storm aura from Spear Storm: a wind ring of gold motes, denser and tighter as the stacks build.</summary>
        public static void SpearStorm(Player player, int stacks, int max)
        {
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.SpearStorm, Z1 = FxNet.IdOf(player), I1 = stacks, I2 = max })) return;
            // The player's transform is passed to Root so the aura stays with them.
            GameObject g = Fx.Root("spear_storm", player.transform.position, 1f, player.transform);
            if (g == null) return;
            // t is stacks over max, clamped to 0..1, and a max of zero or below counts as full.
            // With 3 stacks of 5, t = 0.6, which gives orbit 9.4, ring radius 0.61 and intensity
            // 1.34.
            float t = max > 0 ? Mathf.Clamp01((float)stacks / max) : 1f;
            // The burst count uses raw stacks rather than t, so it keeps growing past max: 3
            // stacks give 10 motes.
            Fx.Layer(g, new FxSpec
            {
                Name = "gust", Texture = "fx_glow", Burst = 4 + 2 * stacks, LifeMin = 0.35f, LifeMax = 0.5f,
                SpeedMin = 0f, SpeedMax = 0.1f, OrbitalY = 7f + 4f * t,
                SizeMin = 0.03f, SizeMax = 0.05f, ColorA = Pal.Wind, ColorB = Color.Lerp(Pal.Wind, Pal.GoldStorm, t),
                Shape = FxShape.Ring, ShapeRadius = 0.7f - 0.15f * t, ShapeThickness = 0f,
                Offset = new Vector3(0f, 1f, 0f), Render = UnityEngine.ParticleSystemRenderMode.Stretch,
                LengthScale = 1f, VelocityScale = 0.07f, Intensity = 1.1f + 0.4f * t
            });
            // a spark burst when the aura is full, so the upgrade reads
            if (stacks >= max)
                Fxh.Sparks(g, Pal.GoldStormCore, Pal.GoldStorm, 6, 1f, 2f, 0.3f, 0.03f, FxShape.Sphere, 0.4f, 0f);
        }

        /// <summary>Pinning Strike: a thin gold spike in the struck body and a spark spray at the mark.</summary>
        public static void Impale(Vector3 point, Vector3 dir)
        {
            if (FxNet.Send(new FxMsg { Id = FxId.Impale, A = point, B = dir })) return;
            GameObject g = Fx.Root("impale", point, 0.8f);
            if (g == null) return;
            // The spike flies along dir. A zero dir makes LookRotation return identity and log a
            // warning.
            g.transform.rotation = Quaternion.LookRotation(dir);
            // At speed 10 over 0.14 seconds the spike travels 1.4 units, and ConeAngle 0 keeps it
            // straight.
            Fx.Layer(g, new FxSpec
            {
                Name = "spike", Texture = "fx_glow", Burst = 1, LifeMin = 0.14f, LifeMax = 0.14f,
                SpeedMin = 10f, SpeedMax = 10f, SizeMin = 0.18f, SizeMax = 0.18f,
                ColorA = Pal.GoldStormCore, ColorB = Pal.GoldStormCore, Shape = FxShape.ConeForward, ConeAngle = 0f,
                ShapeRadius = 0.01f, Render = UnityEngine.ParticleSystemRenderMode.Stretch, LengthScale = 2f, VelocityScale = 0.12f,
                Intensity = 1.6f, OverLife = Fx.FadeInOut(0.02f, 0.3f)
            });
            Fxh.Sparks(g, Pal.GoldStormCore, Pal.GoldStorm, 8, 6f, 10f, 0.2f, 0.04f, FxShape.ConeForward, 0.03f, 0.2f, 12f);
            Fxh.Pop(g, Pal.GoldStorm, 0.5f, 0.12f, 1.2f);
        }
    }
}
