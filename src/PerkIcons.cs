/*
 * Turns a status effect's name into its perk icon by looking up an asset name in a fixed table and
 * loading that asset through UiStone.PerkIcon. Get serves a single effect and returns null for
 * empty or unlisted names. DebugAll walks the whole table and reports which assets fail to load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimClassObelisk;

public static class PerkIcons {
  /// <summary>
  /// Keys ignore case, so "se_rage" finds "SE_Rage". Several effects share one asset, such as the
  /// three reverb states.
  /// </summary>
  private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
    {"SE_ArrowSlinger","perk_arrow_slinger_128"},
    {"SE_QuickCrank","buff_quick_crank_128"},
    {"SE_AssassinationSpeed","perk_assassination_128"},
    {"SE_AssassinPoison","perk_venom_coating_128"},
    {"SE_RiposteReady","perk_riposte_training_128"},
    {"SE_Rage","perk_rage_128"},
    {"SE_ArcaneSurge","buff_arcane_surge_128"},
    {"SE_BloodPact","perk_blood_pact_128"},
    {"SE_Bloodwell","perk_blood_feast_128"},
    {"SE_BloodFeast","perk_blood_feast_128"},
    {"SE_SanguineReclamation","perk_sanguine_reclamation_128"},
    {"SE_ElementalAffinity","perk_eitr_weave_128"},
    {"SE_ReverbCharged","perk_reverb_128"},
    {"SE_ReverbBuildup","perk_reverb_128"},
    {"SE_ReverbCooldown","perk_reverb_128"},
    {"SE_PerfectGuard","perk_perfect_guard_128"},
    {"SE_ThunderingBlows","perk_thundering_blows_128"},
    {"SE_Earthshaker","perk_earthshaker_128"}
  };

  /// <summary>The perk's stone corner icon, or null when it has none yet.</summary>
  public static Sprite Get(string effectName) {
    if (string.IsNullOrEmpty(effectName)) return null;
    string name;
    // An unlisted name returns null without asking UiStone for anything.
    return Map.TryGetValue(effectName, out name) ? UiStone.PerkIcon(name) : null;
  }

  /// <summary>Every perk with its asset and whether that asset loads.</summary>
  public static string DebugAll() {
    var lines = new List<string>();
    foreach (KeyValuePair<string, string> pair in Map) {
      Sprite sprite = UiStone.PerkIcon(pair.Value);
      lines.Add(pair.Key + "->" + pair.Value + (sprite != null ? " ok" : " MISSING"));
    }
    // Dictionary enumeration order is not defined, so sorting gives a stable, alphabetical report.
    lines.Sort();
    return string.Join(" | ", lines.ToArray());
  }
}
