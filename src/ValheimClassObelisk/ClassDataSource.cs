/*
 * Defines an internal enum that names four possible sources of class data, with None as its zero
 * value.
 */
using System; using BepInEx; using BepInEx.Bootstrap; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using UnityEngine; using System.Collections.Generic; using System.IO; using System.Collections; using System.Text.RegularExpressions; using System.Linq; using System.Reflection; using System.Reflection.Emit; using Valheim.UI; using TMPro; using ValheimClassObelisk.Fx; using ValheimClassObelisk.Marks;
namespace ValheimClassObelisk
{
   internal enum ClassDataSource
   {
       /// <summary>
       /// None is zero, so a default or never-assigned field of this type reads as None.
       /// </summary>
       None, Saved, Memory, Backup
   }
}
