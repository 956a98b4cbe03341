/*
 * Holds the crimson Warlock effects. Each public method first offers an FxMsg with its Character
 * ids and values to FxNet.Send and returns if Send reports true. Otherwise it builds the effect
 * locally: an Fx.Root anchor, then decals, particle layers and a flash laid onto it. BloodPact,
 * BloodwellCharge and Sanguine parent their roots to the player, so the effect moves with them.
 * LifeLine is the only method with shared state: the static LastLine table, which limits how often
 * a beam is drawn for each foe.
 */
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    // FX for the WARLOCK class — the blood warlock. Signature: CRIMSON.
    // Life is the currency here: pacts, drains, and vortexes run crimson.
    internal static class WarlockFx
    {
        /// <summary>
        /// Draws a crimson sigil decal on the ground under the player and 18 glints that rise from
        /// a 0.8-radius ring, lasting 2.2 s.
        /// </summary>
        public static void BloodPact(Player player)
        {
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.BloodPact, Z1 = FxNet.IdOf(player) })) return;
            var at = Fx.Ground(player.transform.position);
            var root = Fx.Root("blood_pact", at, lifeSeconds: 2.2f, parent: player.transform);
            if (root == null) return;
            Fxh.Decal(root, "fx_sigil", true, Pal.Crimson, 2.2f, 1.7f, 35f, 1.1f, 0.85f);
            Fx.Layer(root, new FxSpec
            {
                Name = "rise", Texture = "fx_glow", Burst = 18, LifeMin = 0.8f, LifeMax = 1.2f,
                SpeedMin = 0f, SpeedMax = 0.1f, SizeMin = 0.04f, SizeMax = 0.07f,
                ColorA = Pal.Crimson, ColorB = Pal.CrimsonBright,
                Shape = FxShape.Ring, ShapeRadius = 0.8f, ShapeThickness = 0.3f,
                Linear = new Vector3(0f, 1f, 0f), Noise = 0.25f,
                Offset = new Vector3(0f, 0.05f, 0f), Intensity = 1.3f,
            });
            Fx.Flash(root, Pal.Crimson, 3f, 0.9f, 0.4f);
        }

        /// <summary>
        /// Uses charges to set the grain count: Burst is 5 + charges, so 3 charges give 8 grains.
        /// Radial is negative, so grains spawned on the 1.1-radius sphere, centred 1.1 above the
        /// feet, are pulled inward.
        /// </summary>
        public static void BloodwellCharge(Player player, int charges)
        {
            if (player != null && FxNet.Send(new FxMsg
                    { Id = FxId.BloodwellCharge, Z1 = FxNet.IdOf(player), I1 = charges })) return;
            var root = Fx.Root("bloodwell", player.transform.position, lifeSeconds: 1.2f,
                parent: player.transform);
            if (root == null) return;
            // A few crimson grains drawn in toward the body.
            Fx.Layer(root, new FxSpec
            {
                Name = "draw", Texture = "fx_glow", Burst = 5 + charges, LifeMin = 0.45f, LifeMax = 0.5f,
                SpeedMin = 0f, SpeedMax = 0f, Radial = -2.2f, SizeMin = 0.04f, SizeMax = 0.07f,
                ColorA = Pal.Crimson, ColorB = Pal.CrimsonBright,
                Shape = FxShape.Sphere, ShapeRadius = 1.1f, ShapeThickness = 0f,
                Offset = new Vector3(0f, 1.1f, 0f), Intensity = 1.3f,
            });
        }

        /// <summary>
        /// OrbitalY spins the 36 ring particles around the player, the small negative Radial draws
        /// them slowly inward, and Linear lifts them, so they trace a rising spiral.
        /// </summary>
        public static void Sanguine(Player player)
        {
            if (player != null && FxNet.Send(new FxMsg { Id = FxId.Sanguine, Z1 = FxNet.IdOf(player) })) return;
            var at = Fx.Ground(player.transform.position);
            var root = Fx.Root("sanguine", at, lifeSeconds: 2.5f, parent: player.transform);
            if (root == null) return;
            Fxh.Decal(root, "fx_sigil", true, Pal.Crimson, 1.6f, 1.4f, -50f, 1f, 0.8f);
            Fx.Layer(root, new FxSpec
            {
                Name = "vortex", Texture = "fx_glow", Burst = 36, LifeMin = 1f, LifeMax = 1.3f,
                SpeedMin = 0f, SpeedMax = 0f, OrbitalY = 5f, Radial = -0.4f,
                SizeMin = 0.05f, SizeMax = 0.09f,
                ColorA = Pal.Crimson, ColorB = Pal.CrimsonBright,
                Shape = FxShape.Ring, ShapeRadius = 1f, ShapeThickness = 0f,
                Linear = new Vector3(0f, 1.4f, 0f), Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 1f, VelocityScale = 0.05f, Intensity = 1.3f,
            });
            Fx.Flash(root, Pal.Crimson, 3.5f, 1.2f, 0.5f);
        }

        // LifeLine: a crimson beam from a foe's centre to the warlock's chest,
        // with a small crimson pop where it arrives. Debounced per foe.
        static readonly System.Collections.Generic.Dictionary<int, float> LastLine =
            new System.Collections.Generic.Dictionary<int, float>();

        public static void LifeLine(Character from, Player to)
        {
            if (from == null || to == null) return;
            // At most one line per foe every quarter second; the table is cleared
            // once it tracks too many foes.
            const float debounceSeconds = 0.25f;
            const int maxTrackedFoes = 64;
            int foeId = from.GetInstanceID();
            // A foe missing from the table leaves last at 0, so newFoe skips the debounce instead
            // of relying on elapsed. Worked example: last 10.0 and now 10.2 gives 0.2 < 0.25, so
            // the beam is skipped; at 10.3 it is drawn.
            bool newFoe = !LastLine.TryGetValue(foeId, out float last);
            float elapsed = Time.time - last;
            if (!newFoe && elapsed < debounceSeconds) return;
            // The timestamp is recorded only after Send declines, so only lines drawn on this peer
            // update LastLine.
            if (FxNet.Send(new FxMsg { Id = FxId.LifeLine, Z1 = FxNet.IdOf(from), Z2 = FxNet.IdOf(to) })) return;
            // The check runs before the insert, so the table is wiped once it holds 65 foes, and
            // every foe is then treated as new again.
            if (LastLine.Count > maxTrackedFoes) LastLine.Clear();
            LastLine[foeId] = Time.time;

            var foeBody = Body.Of(from);
            // The beam starts at the foe's body centre, stored as an offset from the foe's
            // transform, and ends 1.1 above the player's transform. The callback spawns a crimson
            // pop at the point where the beam arrives.
            FxLifeLine.Play(from.transform,
                foeBody.Centre - from.transform.position, to.transform,
                Vector3.up * 1.1f, Pal.CrimsonBright, 0.45f, 0.5f,
                at => {
                    var root = Fx.Root("lifeline_in", at, lifeSeconds: 0.8f);
                    if (root != null) Fxh.Pop(root, Pal.Crimson, 0.45f, 0.18f,
                        1.2f, "fx_glow");
                });
        }
    }
}
