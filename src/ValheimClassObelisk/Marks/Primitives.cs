/*
 * Declares three internal enums for surface kinds, arrow outcomes and limp shapes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using BepInEx; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using UnityEngine; using UnityEngine.Rendering;
namespace ValheimClassObelisk.Marks
{
    internal enum SurfaceKind { None, Soft, Hard, Body, Water }
    /// <summary>
    /// InCreature is zero, so an unset ArrowOutcome reads as InCreature rather than Lost.
    /// </summary>
    internal enum ArrowOutcome { InCreature, StubInCreature, Stands, StubInGround, ShaftOnStone, Bounces, InShield, Lost, Dissolves }
    internal enum LimpShape { Humanoid, Chain, Hub, Stiff, Ecto, Ooze }
}
