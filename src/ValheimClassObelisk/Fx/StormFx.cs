/*
 * Holds the shared storm visuals; ArcherFx and LancerFx call them with their own core and glow
 * colour pairs. There is no send step here, because the callers handle it before calling.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class StormFx
    {
        /// <summary>Storm mark catching the struck body.</summary>
        public static void Crackle(Vector3 point, Color core, Color glow)
        {
            // two short arcs and a fleck burst — a quiet little discharge
            for (int i = 0; i < 2; i++)
                FxLightning.Strike(point, point + Random.onUnitSphere * Random.Range(0.25f, 0.45f), core, 0.03f, 0.1f, strands: 0);
            // The two arcs are drawn before the root, so they still appear when the root comes
            // back null.
            GameObject g = Fx.Root("crackle", point, 0.8f);
            if (g == null) return;
            Fxh.Sparks(g, core, glow, 6, 1.5f, 3.5f, 0.22f, 0.035f, FxShape.Sphere, 0.05f, 0.3f);
        }

        /// <summary>Storm detonation: the bolt falls onto the struck body.</summary>
        public static void Discharge(Vector3 point, Color core, Color glow)
        {
            // The bolt starts 7 units up with a random x and z shift of up to ±1 each, so every
            // strike falls at a slightly different slant.
            Vector3 sky = point + Vector3.up * 7f + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
            FxLightning.Strike(sky, point, core, 0.16f, 0.32f, strands: 3);
            // A second, thinner glow-coloured strike starts within 0.5 of the first start point,
            // doubling the bolt.
            FxLightning.Strike(sky + Random.insideUnitSphere * 0.5f, point, glow, 0.1f, 0.25f, strands: 1);
            FxGroundCircle.Pulse(Fx.Ground(point), 0.3f, 2.2f, 0.35f, glow, 0.14f, 1.4f);
            GameObject g = Fx.Root("discharge", point, 1.6f);
            if (g == null) return;
            Fxh.Sparks(g, core, glow, 22, 3f, 6.5f, 0.45f, 0.06f, FxShape.Sphere, 0.15f, 1.2f);
            Fxh.Pop(g, core, 1.4f, 0.16f, 1.6f);
            Fxh.Puff(g, Pal.Smoke, 3, 0.6f, 0.9f, 0.8f, 0.6f, 0.3f);
            Fx.Flash(g, glow, 9f, 3f, 0.3f, 0.6f);
        }
    }
}
