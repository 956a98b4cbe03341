/*
 * Declares an internal enum of three actions in the Compat namespace; the using directives inside
 * the namespace repeat ones already given at file level.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Text.RegularExpressions; using BepInEx; using BepInEx.Bootstrap; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using UnityEngine; using UnityEngine.UI; using Valheim.UI; using ValheimClassObelisk.Fx; using ValheimClassObelisk.Marks;
namespace ValheimClassObelisk.Compat
{
using ValheimClassObelisk.Marks;
using ValheimClassObelisk.Fx;
/// <summary>
/// Leave is zero and so is the default value.
/// </summary>
internal enum HeadLatchAction { Leave, Release, Lend }
}
