/*
 * Defines a value struct grouping three colors, many float parameters and two vectors; a default
 * SkinLook has every field zero.
 */
using System; using System.Collections.Generic; using System.IO; using UnityEngine; using UnityEngine.Rendering;
namespace ValheimClassObelisk.Fx
{
    internal struct SkinLook
    {
        public Color Core, Rim, Hot;
        public float Edge, RimWidth, RimBoost, RimMix, Glow, Vein, VeinFine, VeinScale, Throb, Crack, CrackCells, Warp;
        public Vector2 MirrorShift;
        public float Heat, Intensity, Pulse, Scale;
        public Vector2 Offset;
    }
}
