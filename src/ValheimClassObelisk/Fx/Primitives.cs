/*
 * Declares a byte-backed effect id enum, an effect shape enum and a class of texture-name string
 * constants.
 */
using System.Collections.Generic; using System.Linq; using BepInEx; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using Jotunn.Configs; using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Members count up from Status = 1, so Venom is 2 and ReverbCancelled, the fifty-seventh, is
    /// 57; zero has no name, so a default FxId matches no member. Inserting or reordering members
    /// shifts the numbers of every member after them, while appending keeps them; the byte type
    /// caps values at 255.
    /// </summary>
    internal enum FxId : byte
    {
        Status = 1, Venom, Bleed, BleedTick, SearingHit, RiposteReady, RiposteStrike, DancingSteel, StealthStrike, ShadowStep,
        VenomHit, Twist, Rend, Hemorrhage, Execute, ColdSnap, ColdSteelHit, Earthshaker, ArcherStorm, ArcherDischarge,
        Deadeye, MagicShot, Slinger, LancerStorm, LancerDischarge, SpearReturn, SpearStorm, Impale, SpiritHit, Combo,
        PerfectGuard, EmpoweredHit, Thorns, ReverbCharged, Reverb, BloodPact, BloodwellCharge, Sanguine, LifeLine, ArcaneSurge,
        Aura, ImmolationPulse, VerdantPulse, Rage, ColdSteelStack, Shatter, ShadowVeil, RendingEdge, Stuck, Rip,
        ThrownStand, ThrownFlight, RecallTether, ArrowRest, IcicleShatter, HitWound, ReverbCancelled
    }

    internal enum FxShape { Point, Sphere, Hemisphere, Ring, ConeUp, ConeForward, Box, BoxShell }

    internal static class Tex
    {
        /// <summary>
        /// These are compile-time constants, so their string values are copied into the code that
        /// uses them.
        /// </summary>
        public const string Glow = "fx_glow", Spark = "fx_spark", Ring = "fx_ring", Flame = "fx_flame_sheet", Smoke = "fx_smoke_sheet",
                            Shard = "fx_shard", Drop = "fx_drop", Leaf = "fx_leaf", Slash = "fx_slash", Hex = "fx_hex", Sigil = "fx_sigil",
                            Claw = "fx_claw", Crack = "fx_crack", Bubble = "fx_bubble", Beam = "fx_beam", Bolt = "fx_bolt", WoundSheet = "fx_wound_sheet";
    }
}
