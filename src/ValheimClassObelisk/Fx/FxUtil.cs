/*
 * Defines an enum of five elements and a plain value struct of blood colors and flags.
 */
using System; using System.Collections.Generic; using System.Collections; using System.Linq; using System.Reflection; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using UnityEngine; using UnityEngine.UI; using Jotunn.Managers; using Jotunn.Entities; using Jotunn.Configs; using Jotunn.GUI; using Jotunn.Utils; using TMPro;
namespace ValheimClassObelisk.Fx
{
    internal enum Element { Fire, Spirit, Poison, Frost, Lightning }

    internal struct BloodLook
    {
        public bool Bleeds;
        public Color Bright, Dark;
        /// <summary>
        /// A Color cannot be null, so HasGround is what says whether Ground holds a value; in a
        /// default BloodLook both are false and zero.
        /// </summary>
        public bool HasGround;
        public Color Ground;
    }
}
