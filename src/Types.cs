/*
 * Declares three public enums in the global namespace, outside any namespace, so they can be used
 * without a using directive.
 */
using System; using System.Collections.Generic; using System.Collections; using System.Linq; using System.Reflection; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using UnityEngine; using UnityEngine.UI; using Jotunn.Managers; using Jotunn.Entities; using Jotunn.Configs; using Jotunn.GUI; using Jotunn.Utils; using TMPro;

/// <summary>
/// As with any enum, the first member is the default value, so an unset PlayerClass reads as
/// SwordMaster.
/// </summary>
public enum PlayerClass { SwordMaster, Archer, Crusher, Assassin, Brawler, Wizard, Lancer, Bulwark, Executioner, Warlock }
public enum StarRule { Descending, Discount, Linear, Duration, Capped, Diminishing, Steps }
public enum ClassActivationResult { Activated, Swapped, AtLimit, NotUnlocked, Error }
