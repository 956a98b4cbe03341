/*
 * Builds the stone-styled UI for the class obelisk: panels, class nameplates or fallback class
 * buttons, title plaques, header art, and skins for existing buttons. All art comes from embedded
 * resources through Load, which decodes PNG or raw RGBA data and keeps each sprite variant in one
 * shared Cache. Button builders register labels and level stars in static dictionaries, so later
 * refresh calls can recolor or re-sprite widgets made earlier. Refreshing a class that was never
 * built does nothing. The rest are chat debug helpers that inspect or change the local player,
 * nearby characters, status effects and prefabs.
 */
namespace ValheimClassObelisk;

using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
///  Render the class bonus and reset panels
/// </summary>
public static class UiStone {
  /// <summary>
  /// Manifest resource prefix. OpenIcon appends the icon name and then .rgba or .png, so
  /// ui_stone_glow_512 resolves to this prefix plus that name and one of those extensions.
  /// </summary>
  private const string IconPrefix = "ValheimClassObelisk.Resources.Icons.";

  /// <summary>
  /// Read by TickInfiniteStamina and the state report, and changed only by DebugSetInfiniteStamina.
  /// Being static, it stays set for the session until switched off.
  /// </summary>
  private static bool _infiniteStamina;

  /// <summary>
  /// Goes through Load on every access, but after the first successful decode Cache returns the
  /// same sprite. A missing resource is looked up and warned about again on each access, because
  /// only successes are cached.
  /// </summary>
  public static Sprite StoneAlbedo => Load("ui_stone_albedo_512");

  /// <summary>
  /// Takes the first inventory item whose shared name contains arrow, ignoring case, and removes
  /// amount from that one item. It then reports the arrow total across every matching stack before
  /// and after. consumed is the drop in that total, so the report shows what the removal actually
  /// took rather than what was asked.
  /// </summary>
  public static string DebugAmmoRefund(int amount) {
    var player = Player.m_localPlayer;
    if (player == null) return "no local player";

    var inventory = player.GetInventory();
    ItemDrop.ItemData arrow = null;
    foreach (var item in inventory.GetAllItems()) {
      if (item != null && item.m_shared != null && item.m_shared.m_name != null
          && item.m_shared.m_name.ToLowerInvariant().Contains("arrow")) {
        arrow = item;
        break;
      }
    }
    if (arrow == null) return "no arrows in inventory";

    var before = CountArrows(inventory);
    var maxStack = arrow.m_shared.m_maxStackSize;
    inventory.RemoveItem(arrow, amount);
    var after = CountArrows(inventory);
    return $"amount={amount} before={before} after={after} consumed={before - after} maxStack={maxStack}";
  }

  /// <summary>
  /// Uses the same name test as DebugAmmoRefund and sums m_stack over all matching stacks. For
  /// example, stacks of 100 and 37 arrows give 137.
  /// </summary>
  private static int CountArrows(Inventory inventory) {
    int total = 0;
    foreach (var item in inventory.GetAllItems()) {
      if (item != null && item.m_shared != null && item.m_shared.m_name != null
          && item.m_shared.m_name.ToLowerInvariant().Contains("arrow")) {
        total += item.m_stack;
      }
    }
    return total;
  }

  /// <summary>
  /// Sliced with a 24-texel border on every side, so a row can stretch without squashing the
  /// plaque's edges. It is cached apart from the plain sprite of the same name.
  /// </summary>
  public static Sprite RowSlab => LoadSliced("ui_stone_plaque_256", 24f);

  public static Sprite StoneGlow => Load("ui_stone_glow_512");

  /// <summary>
  /// Builds a centered panel of the given size under parent, then layers art on it. The base is a
  /// menu sprite, then the albedo, then a flat dark fill. If the gold cracks texture loads, it is
  /// laid over the panel with a pulse, depth and frame layers are added, and the method returns.
  /// Only when the cracks are missing is the older blue glow used, and that path adds no depth or
  /// frame layers.
  /// </summary>
  public static GameObject CreatePanel(Transform parent, float width, float height,
                                       float glowIntensity) {
    var go = new GameObject("stone-panel");
    go.transform.SetParent(parent, false);
    var rect = go.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 0.5f);
    rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = Vector2.zero;
    rect.sizeDelta = new Vector2(width, height);

    var image = go.AddComponent<Image>();
    // Example: a 1600x900 panel uses menu_class and a 1200x800 one uses menu_stars. The depth and
    // frame layers later take their names from this same string.
    var menuName = width >= 1400f ? "menu_class" : "menu_stars";
    var menu = Load(menuName);
    var baseSprite = menu != null ? menu : StoneAlbedo;
    if (baseSprite != null) {
      image.sprite = baseSprite;
      image.type = Image.Type.Simple;
      image.color = new Color(1f, 1f, 1f, 1f);
    } else {
      image.color = new Color(0.05f, 0.05f, 0.06f, 0.96f);
    }

    // Gold border on top of the base art.
    Sprite border = menu != null ? null : Load("ui_stone_border_512");
    // The border is only loaded when no menu sprite was found. So it is drawn over the albedo or
    // the dark fill, but never over menu art.
    if (border != null) {
      var borderGo = new GameObject("stone-border");
      borderGo.transform.SetParent(go.transform, false);
      var borderRect = borderGo.AddComponent<RectTransform>();
      borderRect.anchorMin = Vector2.zero;
      borderRect.anchorMax = Vector2.one;
      borderRect.offsetMin = Vector2.zero;
      borderRect.offsetMax = Vector2.zero;
      var borderImage = borderGo.AddComponent<Image>();
      borderImage.sprite = border;
      borderImage.type = Image.Type.Simple;
      // Decoration layers turn raycastTarget off, so clicks fall through to the panel and its
      // children instead of stopping on the overlay.
      borderImage.raycastTarget = false;
      borderImage.color = new Color(1f, 1f, 1f, 1f);
    }

    // Energy cracks, sized against the panel.
    var cracks = Load("ui_cracks_gold");
    // This path also needs the sprite's texture, because the RawImage draws the texture itself
    // rather than the sprite.
    if (cracks != null && cracks.texture != null) {
      var glowGo = new GameObject("stone-glow");
      glowGo.transform.SetParent(go.transform, false);
      var glowRect = glowGo.AddComponent<RectTransform>();
      glowRect.anchorMin = Vector2.zero;
      glowRect.anchorMax = Vector2.one;
      glowRect.offsetMin = Vector2.zero;
      glowRect.offsetMax = Vector2.zero;
      var raw = glowGo.AddComponent<RawImage>();
      raw.texture = cracks.texture;
      raw.raycastTarget = false;
      // Keep the cracks' native aspect instead of stretching them over the panel.
      var ta = (float)cracks.texture.width / cracks.texture.height;
      var pa = width / height;
      // When the panel is narrower than the texture, a centered horizontal slice is shown at full
      // height; otherwise a centered vertical slice is shown at full width. Example: a 1024x512
      // texture (ta 2) on an 800x800 panel (pa 1) gives x 0.25 and width 0.5, the middle half of
      // the texture.
      raw.uvRect = pa < ta
        ? new Rect((1f - (pa / ta)) * 0.5f, 0f, pa / ta, 1f)
        : new Rect(0f, (1f - (ta / pa)) * 0.5f, 1f, ta / pa);
      var tint = new Color(1f, 1f, 1f, 1f);
      raw.color = tint;
      // The pulse is bound to the RawImage with intensity times 0.8, clamped to 0..1, and the same
      // white tint. For example, glowIntensity 1.5 gives 1 and 0.5 gives 0.4.
      glowGo.AddComponent<StoneGlowPulse>().Bind(raw, Mathf.Clamp01(glowIntensity * 0.8f), tint);
      // Added after the glow, so as later siblings the depth and frame draw on top of the cracks.
      AddDepthAndFrame(go, menuName);
      return go;
    }

    // Reached only when the cracks art or its texture is missing.
    var legacyGlow = StoneGlow;
    if (legacyGlow != null) {
      var glowGo = new GameObject("stone-glow");
      glowGo.transform.SetParent(go.transform, false);
      var glowRect = glowGo.AddComponent<RectTransform>();
      glowRect.anchorMin = Vector2.zero;
      glowRect.anchorMax = Vector2.one;
      glowRect.offsetMin = Vector2.zero;
      glowRect.offsetMax = Vector2.zero;
      var glow = glowGo.AddComponent<Image>();
      glow.sprite = legacyGlow;
      glow.type = Image.Type.Simple;
      glow.raycastTarget = false;
      var glowTint = new Color(0.45f, 0.78f, 1f, 1f);
      // Starting alpha is glowIntensity times 0.95, clamped to 0..1, while the pulse gets the
      // unscaled intensity. For example, 0.6 starts at alpha 0.57.
      glow.color = new Color(glowTint.r, glowTint.g, glowTint.b,
                             Mathf.Clamp01(glowIntensity * 0.95f));
      glowGo.AddComponent<StoneGlowPulse>().Bind(glow, glowIntensity, glowTint);
    }
    return go;
  }

  /// <summary>
  /// Lists every rune image registered by CreateClassButtonVisual with its sprite, rect size,
  /// anchored position and color, joined by pipes. Entries whose Image was destroyed stay in the
  /// dictionary; Unity's null check catches them, and they are reported as destroyed.
  /// </summary>
  public static string DebugRunes() {
    if (Runes.Count == 0) return "no rune images registered";
    var lines = new System.Collections.Generic.List<string>();
    foreach (var pair in Runes) {
      var image = pair.Value;
      if (image == null) {
        lines.Add(pair.Key + " -> destroyed");
        continue;
      }
      var rect = image.rectTransform;
      lines.Add($"{pair.Key}: sprite={(image.sprite != null ? image.sprite.name : "<null>")} " +
                $"size={rect.rect.width}x{rect.rect.height} pos=({rect.anchoredPosition.x:F1},{rect.anchoredPosition.y:F1}) " +
                $"color=({image.color.r:F2},{image.color.g:F2},{image.color.b:F2},{image.color.a:F2})");
    }
    return string.Join(" | ", lines.ToArray());
  }

  /// <summary>Give any panel or popup the carved-stone look in palette colors.</summary>
  public static void StyleAsStone(GameObject go, bool plaque, float alpha) {
    // Reuses an existing Image or adds one. With plaque, the 24-texel sliced sprite is used in
    // Sliced mode; otherwise the albedo is used in Simple mode. The grey tint applies even when no
    // sprite loaded. Alpha is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
    if (go == null) return;
    var image = go.GetComponent<Image>();
    if (image == null) image = go.AddComponent<Image>();
    var sprite = plaque ? LoadSliced("ui_stone_plaque_256", 24f) : StoneAlbedo;
    if (sprite != null) {
      image.sprite = sprite;
      image.type = plaque ? Image.Type.Sliced : Image.Type.Simple;
    }
    image.color = new Color(0.52f, 0.54f, 0.58f, Mathf.Clamp01(alpha));
  }

  /// <summary>
  /// Lists each non-null status effect on the local player: display name, asset name, concrete
  /// type, time to live to one decimal, and icon name. DebugAddTestBuff calls this before and after
  /// adding a buff, so the two snapshots can be compared.
  /// </summary>
  public static string DebugStatusEffects() {
    var player = Player.m_localPlayer;
    if (player == null) return "no local player";
    var sem = player.GetSEMan();
    if (sem == null) return "no SEMan";
    var lines = new List<string>();
    foreach (var effect in sem.GetStatusEffects()) {
      if (effect == null) continue;
      lines.Add($"{effect.m_name}({effect.name}) type={effect.GetType().Name} ttl={effect.m_ttl:F1} " +
                $"icon={(effect.m_icon != null ? effect.m_icon.name : "<none>")}");
    }
    return lines.Count > 0 ? string.Join(" | ", lines.ToArray()) : "status bar empty";
  }

  /// <summary>
  /// A null filter becomes an empty needle, which matches every prefab. Names are lowercased before
  /// the test, so matching ignores case. Only names that also contain fx are kept. The list is
  /// sorted and prefixed with its count, for example 2 match(es): a, b.
  /// </summary>
  public static string DebugFxPrefabs(string filter) {
    if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return "no ZNetScene";
    var needle = (filter ?? string.Empty).ToLowerInvariant();
    var list = new List<string>();
    foreach (var prefab in ZNetScene.instance.m_prefabs) {
      if (prefab == null || prefab.name == null) continue;
      var name = prefab.name.ToLowerInvariant();
      if (!name.Contains(needle)) continue;
      if (name.Contains("vfx") || name.Contains("fx") || name.Contains("fx_")) list.Add(prefab.name);
    }
    list.Sort();
    return list.Count + " match(es): " + string.Join(", ", list.ToArray());
  }

  /// <summary>
  /// Creates a fresh SE_Stats on each call, with the star_plain_128 icon and empty start and stop
  /// messages, and adds it to the local player. It returns the status list before and after, plus
  /// whether the icon loaded. A ttl of zero or less becomes 30 seconds. A missing ZNetScene is also
  /// reported as no local player.
  /// </summary>
  public static string DebugAddTestBuff(string displayName, float ttl) {
    var player = Player.m_localPlayer;
    if (player == null || ZNetScene.instance == null) return "no local player";
    var sem = player.GetSEMan();
    if (sem == null) return "no SEMan";

    var before = DebugStatusEffects();

    var se = ScriptableObject.CreateInstance<SE_Stats>();
    se.name = "PerkTestBuff";
    se.m_name = displayName;
    se.m_tooltip = "test buff added by the mod";
    var icon = Load("star_plain_128");
    se.m_icon = icon;
    se.m_ttl = ttl > 0 ? ttl : 30f;
    se.m_startMessage = "";
    se.m_startMessageType = MessageHud.MessageType.Center;
    se.m_stopMessage = "";
    se.m_stopMessageType = MessageHud.MessageType.Center;

    sem.AddStatusEffect(se, true, 0, 0f, -1);

    var after = DebugStatusEffects();
    return $"before[{before}] after[{after}] iconLoaded={icon != null}";
  }

  /// <summary>Give the nearest non-player character Venom stacks, for poison icon testing.</summary>
  public static string DebugPoisonNearest(float radius) {
    var player = Player.m_localPlayer;
    if (player == null) return "no local player";
    // A radius of zero or less falls back to 25 metres.
    var max = radius > 0f ? radius : 25f;
    Character nearest = null;
    // best starts at the radius, and only a strictly smaller distance replaces it. So a character
    // exactly at the radius is listed in seen but never chosen.
    var best = max;
    var seen = new List<string>();
    foreach (var character in Character.GetAllCharacters()) {
      if (character == null || character.IsDead() || character == player) continue;
      var dist = Vector3.Distance(character.transform.position, player.transform.position);
      if (dist > max) continue;
      // Characters outside the monster faction are still candidates; the note only labels them in
      // the report.
      seen.Add(character.name + "@" + dist.ToString("0.0") + "m" +
               (character.IsMonsterFaction(0f) ? "" : "(not monster faction)"));
      if (dist < best) { best = dist; nearest = character; }
    }
    if (nearest == null) return "no character within " + max.ToString("0") + "m; seen=[" + string.Join(", ", seen.ToArray()) + "]";

    var sem = nearest.GetSEMan();
    if (sem == null) return "target has no SEMan";
    // The effect is named SE_AssassinPoison and takes its icon from PerkIcons.Get under that same
    // name. It lasts 8 seconds, and its display text is fixed at two stacks.
    var se = ScriptableObject.CreateInstance<SE_Stats>();
    se.name = "SE_AssassinPoison";
    se.m_name = "Venom (2 stacks)";
    se.m_tooltip = "Taking poison damage over time. 2/3 stacks";
    se.m_icon = PerkIcons.Get("SE_AssassinPoison");
    se.m_ttl = 8f;
    sem.AddStatusEffect(se, true, 0, 0f, -1);

    // After the add, every effect on the target is listed with its icon and ttl, which shows
    // whether the icon came through.
    var effects = new List<string>();
    foreach (var active in sem.GetStatusEffects()) {
      if (active == null) continue;
      effects.Add(active.m_name + " icon=" +
                  (active.m_icon != null ? active.m_icon.name : "<none>") +
                  " ttl=" + active.m_ttl.ToString("0.0"));
    }
    return "target=" + nearest.m_name + "(" + nearest.name + ") dist=" + best.ToString("0.0") +
           "m effects=[" + string.Join(" | ", effects.ToArray()) + "]";
  }

  /// <summary>Debug: make the nearest non-player character a high-HP training dummy.</summary>
  public static string DebugBoostNearest(float radius, float health) {
    var player = Player.m_localPlayer;
    if (player == null) return "no player";
    Character nearest = null;
    // Unlike the poison helper, radius has no fallback, so a negative radius never matches.
    // Because of <=, ties go to the later character. Players are skipped both by the identity
    // check and by IsPlayer.
    var best = radius;
    foreach (var character in Character.GetAllCharacters()) {
      if (character == null || character == player || character.IsDead() || character.IsPlayer()) continue;
      var dist = Vector3.Distance(character.transform.position, player.transform.position);
      if (dist <= best) { best = dist; nearest = character; }
    }
    if (nearest == null) return "nothing within " + radius.ToString("0.#") + "m";
    // Both maximum and current health are set to health, so the target starts full at the new
    // value.
    nearest.SetMaxHealth(health);
    nearest.SetHealth(health);
    return nearest.m_name + " hp=" + nearest.GetHealth().ToString("0") + "/" +
           nearest.GetMaxHealth().ToString("0") + " dist=" + best.ToString("0.0") + "m";
  }

  /// <summary>
  /// Joins three ClassStarManager lookups for one group key into one line: the group, its name in
  /// brackets, its icon name, then the rank description.
  /// </summary>
  public static string DebugRankText(string group) {
    return group + " [" + ClassStarManager.GetGroupName(group) + "] icon=" +
           ClassStarManager.IconNameForGroup(group) + " | " + ClassStarManager.DescribeRanks(group);
  }

  /// <summary>Debug: while on, the local player's stamina and Eitr refill every frame.</summary>
  public static void DebugSetInfiniteStamina(bool on) {
    _infiniteStamina = on;
    // Each toggle is logged, so the switch shows in the log.
    Jotunn.Logger.LogInfo("[Test] infinite stamina " + (on ? "on" : "off"));
  }

  /// <summary>
  /// Stamina is appended only when a local player exists, rounded to whole numbers, for example
  /// infinite=True stamina=80/100.
  /// </summary>
  public static string DebugInfiniteStaminaState() {
    var player = Player.m_localPlayer;
    return "infinite=" + _infiniteStamina +
           (player != null ? " stamina=" + player.GetStamina().ToString("0") + "/" +
                             player.GetMaxStamina().ToString("0") : string.Empty);
  }

  /// <summary>Tops stamina/Eitr back up while enabled.</summary>
  public static void TickInfiniteStamina() {
    if (!_infiniteStamina) return;
    var player = Player.m_localPlayer;
    if (player == null) return;
    // Only the missing amount is added, so values never pass the maximum. With max 100 and 37 left
    // it adds 63, and a full bar adds nothing. Eitr follows the same rule: when maximum and
    // current are both zero, nothing is added.
    var staminaNeed = player.GetMaxStamina() - player.GetStamina();
    if (staminaNeed > 0f) player.AddStamina(staminaNeed);
    var eitrNeed = player.GetMaxEitr() - player.GetEitr();
    if (eitrNeed > 0f) player.AddEitr(eitrNeed);
  }

  /// <summary>
  /// Sprites are keyed by resource name, with #mip for mipmapped loads and #slice plus the border
  /// for sliced variants. Each variant is built once and then shared. Entries are never removed
  /// here.
  /// </summary>
  private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

  /// <summary>
  ///  Refresh each button label's tint against the player's saved active
  ///  classes. Cheap — dirty-checked before assigning, so the steady-state
  ///  cost is one dictionary lookup + color compare per row.
  /// </summary>
  public static void RefreshClassLabelColors() {
    var player = Player.m_localPlayer;
    if (player == null || Labels.Count == 0) return;

    // Skip the work entirely once every label has been destroyed.
    var anyAlive = false;
    foreach (var label in Labels.Values) {
      if (label != null) { anyAlive = true; break; }
    }
    if (!anyAlive) {
      Labels.Clear();
      return;
    }

    // When the player has no data, every label keeps its current color.
    var data = PlayerClassManager.GetPlayerData(player);
    if (data == null) return;

    // Active classes get the same green used at creation and the rest get cream; assignment is
    // skipped when the label already has that color. Destroyed labels are skipped but stay in the
    // dictionary until all of them are gone.
    foreach (var pair in Labels) {
      var label = pair.Value;
      if (label == null) continue;
      var green = data.IsClassActive(pair.Key);
      var color = green
        ? new Color(0.52f, 0.94f, 0.56f, 1f)
        : new Color(0.95f, 0.92f, 0.84f, 1f);
      if (label.color != color) label.color = color;
    }
  }

  /// <summary>
  /// Maps class name to its label Text. CreateClassButtonVisual overwrites the entry each time it
  /// builds a button for that class, so only the latest label is recolored or reported.
  /// </summary>
  private static readonly Dictionary<string, Text> Labels = new Dictionary<string, Text>();

  /// <summary>
  ///  Debug: report each registered class label's current color so the
  ///  render-thread path can be inspected from chat.
  /// </summary>
  public static string DebugClassLabelColors() {
    var player = Player.m_localPlayer;
    var data = player != null ? PlayerClassManager.GetPlayerData(player) : null;
    if (data == null) return "no data";
    var lines = new System.Collections.Generic.List<string>();
    foreach (var pair in Labels) {
      if (pair.Value == null) continue;
      var expectGreen = data.IsClassActive(pair.Key);
      // Classifies the color by channel. The active green (r 0.52, g 0.94) passes both tests, and
      // cream (r 0.95) fails the red test. Any other tint reads as cream unless it happens to pass
      // both thresholds.
      var actualGreen = pair.Value.color.g > 0.80f && pair.Value.color.r < 0.80f;
      lines.Add(pair.Key + "=" + (actualGreen ? "green" : "cream") +
                (expectGreen ? "(active)" : string.Empty));
    }
    return lines.Count > 0 ? string.Join(", ", lines.ToArray()) : "no labels";
  }

  /// <summary>Debug: report each registered class label's raw text.</summary>
  public static string DebugLabels() {
    // Destroyed labels still count toward Labels.Count and are listed as <destroyed>.
    if (Labels.Count == 0) return "no class labels registered";
    var lines = new System.Collections.Generic.List<string>();
    foreach (var pair in Labels) {
      lines.Add(pair.Key + " -> [" + (pair.Value != null ? pair.Value.text : "<destroyed>") + "]");
    }
    return string.Join(" | ", lines.ToArray());
  }
  /// <summary>
  /// Runes holds the left emblem of each class button built without bar art, keyed by class name
  /// and overwritten per build. LevelStars holds every level-star image CreateNameplate made for a
  /// class, so one refresh updates all of that class's nameplates.
  /// </summary>
  private static readonly Dictionary<string, Image> Runes = new Dictionary<string, Image>();
  private static readonly Dictionary<string, List<Image>> LevelStars = new Dictionary<string, List<Image>>();
  /// <summary>
  /// Width-to-height ratio of a nameplate: a 604-wide plate gets height 604 / 4.4411764, about 136.
  /// </summary>
  private const float NameplateAspect = 4.4411764f;
  /// <summary>
  /// Socket anchors are fractions of the plate: the rune centre sits at x 0.1437, the level star at
  /// x 0.854, and both at y 0.482. Rune and star sizes are fractions of plate height, so on a
  /// 136-high plate the rune box is about 90 and the star box about 87.
  /// </summary>
  private const float SocketLeftX = 0.1437f;
  private const float SocketRightX = 0.854f;
  private const float SocketCentreY = 0.482f;
  private const float RuneSize = 0.66f;
  private const float StarSize = 0.64f;
  /// <summary>
  /// Upper clamp on the level used to pick a star sprite, so levels above 50 show the 50 sprite.
  /// </summary>
  private const int MaxStarLevel = 50;
  /// <summary>
  /// Slot order for nameplate and rune resources. The zero-padded index becomes part of the file
  /// name, so Sword Master is 00 and Wizard is 09.
  /// </summary>
  public static readonly string[] ObeliskOrder = {
    "Sword Master", "Lancer", "Executioner", "Crusher",
    "Brawler", "Bulwark", "Assassin", "Archer", "Warlock", "Wizard",
  };
  /// <summary>
  /// A separate order for the fallback bar art. Here Archer is slot 01 and Warlock 09, so
  /// ui_classbtn_ names do not share numbering with ui_nameplate_ names.
  /// </summary>
  private static readonly string[] ButtonOrder = {
    "Sword Master", "Archer", "Crusher", "Assassin", "Brawler",
    "Wizard", "Lancer", "Bulwark", "Executioner", "Warlock",
  };

  /// <summary>
  /// Builds the class nameplate from per-class art when its ui_nameplate_ sprite loads. Otherwise
  /// it hands off to CreateClassButtonVisual with the same position and the aspect-derived height.
  /// The plate art is the button graphic. The rune and level star go into sockets, and the star is
  /// registered in LevelStars and made clickable to open StarPanel. RefreshNameplateLevel then sets
  /// its level sprite at once.
  /// </summary>
  public static GameObject CreateNameplate(GameObject parent, string className,
                                           Player player, float x, float y,
                                           float width) {
    // A class outside ObeliskOrder gets slot -1, so nothing is loaded and the fallback path runs.
    // Example: Lancer is slot 1, giving code 01_Lancer and resource ui_nameplate_01_Lancer, loaded
    // with mipmaps.
    var slot = Array.IndexOf(ObeliskOrder, className);
    var code = slot.ToString("00") + "_" + className.Replace(" ", string.Empty);
    var nameplate = slot >= 0 ? Load("ui_nameplate_" + code, true) : null;
    var height = width / NameplateAspect;
    if (nameplate == null) return CreateClassButtonVisual(parent, className, player,
                                                          x, y, width, height);
    var root = new GameObject("class-button-" + className);
    root.transform.SetParent(parent.transform, false);
    var rect = root.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 0.5f);
    rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = new Vector2(x, y);
    rect.sizeDelta = new Vector2(width, height);
    var image = root.AddComponent<Image>();
    image.sprite = nameplate;
    // Hover and press tint the plate warm cream and a darker tan. This method adds no click
    // handler to the plate itself.
    var button = root.AddComponent<Button>();
    button.targetGraphic = image;
    var colors = button.colors;
    colors.normalColor = Color.white;
    colors.highlightedColor = new Color(1f, 0.93f, 0.78f, 1f);
    colors.pressedColor = new Color(0.85f, 0.8f, 0.7f, 1f);
    colors.selectedColor = Color.white;
    colors.fadeDuration = 0.12f;
    button.colors = colors;
    // The rune sprite uses the same slot code, for example ui_rune_01_Lancer. If it is missing,
    // Socket leaves the image disabled.
    Socket(root.transform, "class-rune", Load("ui_rune_" + code, true),
           SocketLeftX, height * RuneSize);
    // The star starts with no sprite and disabled; RefreshNameplateLevel below fills it in.
    var star = Socket(root.transform, "class-level", null, SocketRightX, height * StarSize);
    if (!LevelStars.TryGetValue(className, out var stars)) {
      stars = new List<Image>();
      LevelStars[className] = stars;
    }
    stars.Add(star);
    // Socket turns raycasts off, so they are switched back on for the star to receive clicks for
    // its own Button.
    star.raycastTarget = true;
    var clickable = star.gameObject.AddComponent<Button>();
    clickable.targetGraphic = star;
    clickable.onClick.AddListener(() => StarPanel.OpenFor(className));
    RefreshNameplateLevel(className, player);
    return root;
  }

  /// <summary>
  /// Gives every registered star of a class the sprite for the player's level, clamped to 1..50;
  /// with no player data the level counts as 1. Example: level 7 loads ui_star_level_07 and level
  /// 63 loads ui_star_level_50. When that sprite is missing, every star is hidden. A class with no
  /// registered stars is ignored.
  /// </summary>
  public static void RefreshNameplateLevel(string className, Player player) {
    if (!LevelStars.TryGetValue(className, out var stars)) return;
    var data = player != null ? PlayerClassManager.GetPlayerData(player) : null;
    var level = Mathf.Clamp(data != null ? data.GetClassLevel(className) : 1, 1, MaxStarLevel);
    var star = Load("ui_star_level_" + level.ToString("00"), true);
    // Walking backwards lets destroyed images be removed with RemoveAt without skipping the
    // element that slides into their index.
    for (var index = stars.Count - 1; index >= 0; index--) {
      var image = stars[index];
      if (image == null) { stars.RemoveAt(index); continue; }
      image.sprite = star;
      image.enabled = star != null;
    }
  }

  /// <summary>
  /// Places a square child centred on anchor point (centreX, SocketCentreY) of the plate, so it
  /// follows the plate on resize while keeping its own pixel size. preserveAspect keeps non-square
  /// art undistorted inside the square. The image is disabled without a sprite, so no plain white
  /// square is drawn.
  /// </summary>
  private static Image Socket(Transform plate, string name, Sprite sprite,
                              float centreX, float size) {
    var go = new GameObject(name);
    go.transform.SetParent(plate, false);
    var rect = go.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(centreX, SocketCentreY);
    rect.anchorMax = new Vector2(centreX, SocketCentreY);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = Vector2.zero;
    rect.sizeDelta = new Vector2(size, size);
    var image = go.AddComponent<Image>();
    image.sprite = sprite;
    image.preserveAspect = true;
    image.raycastTarget = false;
    image.enabled = sprite != null;
    return image;
  }

  /// <summary>
  /// Fallback class button. The background is chosen in order: per-class bar art from ButtonOrder,
  /// the sliced plaque, the tinted albedo, then a flat dark color. With bar art, no emblem, halo or
  /// visible star is drawn, and an invisible click target covers the bar's star instead. The label
  /// is registered in Labels for later recoloring.
  /// </summary>
  public static GameObject CreateClassButtonVisual(GameObject parent, string className, Player player, float x, float y, float width, float height) {
    var root = new GameObject("class-button-" + className);
    root.transform.SetParent(parent.transform, false);

    var rect = root.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 0.5f);
    rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = new Vector2(x, y);
    rect.sizeDelta = new Vector2(width, height);

    var image = root.AddComponent<Image>();
    // Example: Archer is slot 1 in ButtonOrder, giving ui_classbtn_01_Archer. An unknown class
    // gets -1 and skips the load.
    var slot = Array.IndexOf(ButtonOrder, className);
    var barSprite = slot >= 0
      ? Load("ui_classbtn_" + slot.ToString("00") + "_" + className.Replace(" ", string.Empty))
      : null;
    var sprite = barSprite != null ? barSprite : LoadSliced("ui_stone_plaque_256", 24f);
    if (sprite != null) {
      image.sprite = sprite;
      // Bar art is drawn Simple. The plaque fallback is Sliced, so its edges keep their width when
      // stretched.
      image.type = barSprite != null ? Image.Type.Simple : Image.Type.Sliced;
      image.color = new Color(1f, 1f, 1f, 1f);
    } else if (StoneAlbedo != null) {
      image.sprite = StoneAlbedo;
      image.color = new Color(0.42f, 0.44f, 0.48f, 1f);
    } else {
      image.color = new Color(0.12f, 0.13f, 0.15f, 1f);
    }

    var button = root.AddComponent<Button>();
    button.targetGraphic = image;
    var colors = button.colors;
    colors.normalColor = new Color(1f, 1f, 1f, 1f);
    colors.highlightedColor = new Color(0.72f, 0.86f, 1f, 1f);
    colors.pressedColor = new Color(0.52f, 0.72f, 0.95f, 1f);
    // Selected shares the highlight color, so a clicked button keeps the blue tint while it stays
    // selected.
    colors.selectedColor = colors.highlightedColor;
    colors.fadeDuration = 0.12f;
    button.colors = colors;

    // Element emblem overlaid on the left when the bar has no baked-in art.
    var rune = Load("rune_" + className.Replace(" ", "").ToLowerInvariant() + "_128");
    if (rune != null && barSprite == null) {
      var runeGo = new GameObject("class-rune");
      runeGo.transform.SetParent(root.transform, false);
      var runeRect = runeGo.AddComponent<RectTransform>();
      runeRect.anchorMin = new Vector2(0f, 0.5f);
      runeRect.anchorMax = new Vector2(0f, 0.5f);
      runeRect.pivot = new Vector2(0.5f, 0.5f);
      // Offsets scale with the button. On a 400x60 button the emblem centre sits 42.56 in from the
      // left edge and about 3.8 below the middle, in a 39.6 square.
      runeRect.anchoredPosition = new Vector2(width * 0.1064f, height * -0.063099998f);
      runeRect.sizeDelta = new Vector2(height * 0.66f, height * 0.66f);
      var runeImage = runeGo.AddComponent<Image>();
      runeImage.sprite = rune;
      // Registered only on this path, so DebugRunes sees emblems only for buttons without bar art.
      Runes[className] = runeImage;
      runeImage.raycastTarget = false;
      runeImage.color = new Color(1f, 1f, 1f, 1f);
    }

    // Class name and level, tinted green while the class is active.
    var data = player != null ? PlayerClassManager.GetPlayerData(player) : null;
    // Without player data the level shows as 0 and the label is cream.
    var level = data != null ? data.GetClassLevel(className) : 0;
    // Activity here is read from activeClasses directly, while RefreshClassLabelColors later goes
    // through IsClassActive.
    var active = data != null && data.activeClasses != null && data.activeClasses.Contains(className);

    var labelGo = new GameObject("class-label");
    labelGo.transform.SetParent(root.transform, false);
    var labelRect = labelGo.AddComponent<RectTransform>();
    labelRect.anchorMin = Vector2.zero;
    labelRect.anchorMax = Vector2.one;
    // The insets keep text clear of the emblem on the left and the star on the right. With height
    // 60 the left inset is 49.2 and the right inset is 27 + 15 + 21.6 = 63.6.
    labelRect.offsetMin = new Vector2(height * 0.82f, 0f);
    labelRect.offsetMax = new Vector2(-(height * 0.45f + 15f + height * 0.36f), 0f);
    var label = labelGo.AddComponent<Text>();
    label.font = GUIManager.Instance.AveriaSerifBold;
    label.fontSize = 20;
    label.alignment = TextAnchor.MiddleCenter;
    label.color = active
      ? new Color(0.52f, 0.94f, 0.56f, 1f)
      : new Color(0.95f, 0.92f, 0.84f, 1f);
    // Overflow lets long localized names run past the insets instead of wrapping to a second line.
    label.horizontalOverflow = HorizontalWrapMode.Overflow;
    // The visible name goes through Loc.T, but Labels is keyed by the untranslated class name,
    // which is what IsClassActive receives.
    label.text = Loc.T(className) + " (" + level.ToString() + ")";
    label.raycastTarget = false;
    // Overwrites any earlier label for this class, so rebuilding the buttons points
    // RefreshClassLabelColors at the new labels.
    Labels[className] = label;
    var outline = labelGo.AddComponent<Outline>();
    outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
    outline.effectDistance = new Vector2(1.2f, -1.2f);

    // Gold star at the right; clicking it opens the class upgrade panel.
    var halo = Load("glow_halo_64");
    // The halo is a square one button-height wide, offset 0.30 left of the star's x and placed
    // 0.30 above the middle. It is created before the star, so the star draws over it.
    if (halo != null && barSprite == null) {
      var glowGo = new GameObject("class-star-glow");
      glowGo.transform.SetParent(root.transform, false);
      var glowRect = glowGo.AddComponent<RectTransform>();
      glowRect.anchorMin = new Vector2(1f, 0.5f);
      glowRect.anchorMax = new Vector2(1f, 0.5f);
      glowRect.pivot = new Vector2(0.5f, 0.5f);
      // Offset just up and left of the star's core.
      glowRect.anchoredPosition = new Vector2(
        -width * 0.1156f - 0.30f,
        0.30f);
      glowRect.sizeDelta = new Vector2(height * 1.0f, height * 1.0f);
      var glowImage = glowGo.AddComponent<Image>();
      glowImage.sprite = halo;
      glowImage.raycastTarget = false;
      glowImage.color = new Color(1f, 0.78f, 0.34f, 0.30f);
    }

    // The star sprite is needed on both paths. It is the visible star without bar art and the
    // invisible target's graphic with it, so a missing star_forged_128 leaves no star click at
    // all.
    var star = Load("star_forged_128");
    if (star != null && barSprite == null) {
      var starGo = new GameObject("class-star");
      starGo.transform.SetParent(root.transform, false);
      var starRect = starGo.AddComponent<RectTransform>();
      starRect.anchorMin = new Vector2(1f, 0.5f);
      starRect.anchorMax = new Vector2(1f, 0.5f);
      starRect.pivot = new Vector2(0.5f, 0.5f);
      starRect.anchoredPosition = new Vector2(
        -width * 0.1156f,
        height * -0.0126f);
      starRect.sizeDelta = new Vector2(height * 0.6f, height * 0.6f);
      var starImage = starGo.AddComponent<Image>();
      starImage.sprite = star;
      starImage.raycastTarget = true;
      var starButton = starGo.AddComponent<Button>();
      starButton.targetGraphic = starImage;
      var starColors = starButton.colors;
      starColors.highlightedColor = new Color(0.6f, 0.9f, 1f, 1f);
      starButton.colors = starColors;
      // Gold once points are spent; pale blue while this class is untouched.
      var spent = 0;
      // spent stays 0 without player data, which gives the pale color. GetSpentPoints writes the
      // count through out.
      if (data != null) ClassStarManager.GetSpentPoints(data, className, out spent);
      starImage.color = spent > 0
        ? new Color(1f, 0.86f, 0.42f, 1f)
        : new Color(0.82f, 0.84f, 0.88f, 0.85f);
      // Copied into a local before the lambda captures it; the lambda opens StarPanel for this
      // class when the star is clicked.
      var capturedClass = className;
      starButton.onClick.AddListener(() => {
        StarPanel.OpenFor(capturedClass);
      });
    }

    // When the bar art is baked in, an invisible click target sits over its star.
    if (star != null && barSprite != null) {
      var starGo = new GameObject("class-star-click");
      starGo.transform.SetParent(root.transform, false);
      var starRect = starGo.AddComponent<RectTransform>();
      starRect.anchorMin = new Vector2(1f, 0.5f);
      starRect.anchorMax = new Vector2(1f, 0.5f);
      starRect.pivot = new Vector2(0.5f, 0.5f);
      starRect.anchoredPosition = new Vector2(-width * 0.125f, 0f);
      starRect.sizeDelta = new Vector2(height * 0.78f, height * 0.78f);
      // A fully transparent Image still takes raycasts while raycastTarget is on, so this area
      // catches clicks while the bar's own star shows through. It sits 0.125 of the width in from
      // the right edge and is 0.78 of the height, for example 50 in and 46.8 square on a 400x60
      // button.
      var starImage = starGo.AddComponent<Image>();
      starImage.sprite = star;
      starImage.color = new Color(1f, 1f, 1f, 0f); // invisible; the bar art shows through
      starImage.raycastTarget = true;
      var starButton = starGo.AddComponent<Button>();
      starButton.targetGraphic = starImage;
      var capturedClass = className;
      starButton.onClick.AddListener(() => {
        StarPanel.OpenFor(capturedClass);
      });
    }

    return root;

  }

  /// <summary>Place the obelisk's rune above the panel title.</summary>
  public static Image SetHeaderRune(GameObject panel, string className) {
    if (panel == null || string.IsNullOrEmpty(className)) return null;
    // Reuses a child named header-rune if present, so calling again for another class swaps the
    // sprite instead of stacking images.
    var existing = panel.transform.Find("header-rune");
    Image image;
    if (existing != null) {
      image = existing.GetComponent<Image>();
    } else {
      var runeGo = new GameObject("header-rune");
      runeGo.transform.SetParent(panel.transform, false);
      var rect = runeGo.AddComponent<RectTransform>();
      rect.anchorMin = new Vector2(0.5f, 1f);
      rect.anchorMax = new Vector2(0.5f, 1f);
      rect.pivot = new Vector2(0.5f, 0.5f);
      rect.anchoredPosition = new Vector2(0f, -42f);
      rect.sizeDelta = new Vector2(64f, 64f);
      image = runeGo.AddComponent<Image>();
      image.raycastTarget = false;
    }
    var sprite = Load("rune_" + className.Replace(" ", string.Empty).ToLowerInvariant() +
                      "_128");
    // If the rune is missing, the image keeps its earlier sprite and tint, or has no sprite when
    // just created.
    if (sprite != null) {
      image.sprite = sprite;
      // Alpha 0.20 keeps the rune faint. Sibling index 1 draws it after the panel's first child
      // and before the rest, so later children cover it.
      image.color = new Color(1f, 0.92f, 0.7f, 0.20f);
      image.transform.SetSiblingIndex(1);
    }
    return image;
  }

  /// <summary>
  /// Tries the .rgba resource first, then .png. resolved names whichever was tried last, and the
  /// returned stream is null when neither exists.
  /// </summary>
  private static System.IO.Stream OpenIcon(string name, out string resolved) {
    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
    resolved = IconPrefix + name + ".rgba";
    var stream = assembly.GetManifestResourceStream(resolved);
    if (stream == null) {
      resolved = IconPrefix + name + ".png";
      stream = assembly.GetManifestResourceStream(resolved);
    }
    return stream;
  }

  /// <summary>
  ///  PNGs are the shipped form (small on disk, fine as atlas-bound UI art);
  ///  legacy raw RGBA rasters still decode through the old path.
  /// </summary>
  /// <param name="mipmaps">
  ///  Build a full mip chain and let UI sprites sample it. Art that is
  ///  displayed nearly 1:1 (obelisk menus) must pass false — mipmapped UI
  ///  rendering blurs it at its own native size.
  /// </param>
  private static Sprite Load(string name, bool mipmaps = false) {
    // Mipmapped and plain versions are cached apart, for example ui_star_level_07#mip versus
    // ui_star_level_07, because their texture settings differ.
    var cacheKey = mipmaps ? name + "#mip" : name;
    if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

    try {
      string resolved;
      using (var stream = OpenIcon(name, out resolved)) {
        if (stream == null) {
          Jotunn.Logger.LogWarning("[Stone] missing resource " + IconPrefix + name);
          return null;
        }
        // Read loops because Stream.Read may return fewer bytes than asked. A zero return ends it
        // early and leaves the remaining bytes zero.
        var bytes = new byte[stream.Length];
        var read = 0;
        while (read < bytes.Length) {
          var count = stream.Read(bytes, read, bytes.Length - read);
          if (count <= 0) break;
          read += count;
        }

        int width, height;
        Texture2D texture;
        // The format is chosen by content, not extension: the first four bytes are checked against
        // the PNG signature, and anything else is read as the raw format.
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 &&
            bytes[2] == 0x4E && bytes[3] == 0x47) {
          // PNG header: decode through the engine-bundled image loader.
          texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
          // ImageConversion is looked up by reflection at run time, so no compile-time reference
          // to that module is needed. If the type or method is missing, or decoding returns false,
          // the load is logged and returns null.
          var imageType = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
          var loadMethod = imageType == null
            ? null
            : imageType.GetMethod("LoadImage",
                new Type[] { typeof(Texture2D), typeof(byte[]) });
          if (loadMethod == null || !(bool)loadMethod.Invoke(null, new object[] { texture, bytes })) {
            Jotunn.Logger.LogWarning("[Stone] PNG decode unavailable for " + name);
            return null;
          }
          width = texture.width;
          height = texture.height;
          // Apply's second argument marks the texture no longer readable, so its pixels cannot be
          // read back on the CPU afterwards. Only the mipmapped path regenerates mips and uses
          // trilinear filtering.
          if (mipmaps) {
            texture.Apply(true, true);
            texture.filterMode = FilterMode.Trilinear;
          } else {
            texture.Apply(false, true);
          }
        } else {
          // Legacy: 8-byte little-endian header + RGBA32 pixel data.
          if (bytes.Length < 8) return null;
          width = BitConverter.ToInt32(bytes, 0);
          height = BitConverter.ToInt32(bytes, 4);
          texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
          var raw = new byte[width * height * 4];
          Array.Copy(bytes, 8, raw, 0, raw.Length);
          texture.LoadRawTextureData(raw);
          texture.Apply(false, true);
        }

        // Clamp stops edge pixels from wrapping to the opposite side when sampled at the border.
        // Sprites use 100 pixels per unit, a centred pivot and a full-rect mesh, so no tight mesh
        // is traced from alpha.
        texture.wrapMode = TextureWrapMode.Clamp;
        var sprite = Sprite.Create(texture,
          new Rect(0f, 0f, width, height),
          new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        // Only successful loads reach the cache; missing or failed resources return null uncached
        // and are retried on the next call.
        Cache[cacheKey] = sprite;
        return sprite;
      }
    } catch (Exception ex) {
      Jotunn.Logger.LogError("[Stone] failed to load " + name + ": " + ex.Message);
      return null;
    }
  }

  /// <summary>Load an icon as a sliced sprite so it scales without distortion.</summary>
  private static Sprite LoadSliced(string name, float border) {
    // The key includes the border, for example ui_stone_plaque_256#slice24, so each border width
    // gets its own sprite over the plain sprite's texture. A missing or textureless plain sprite
    // is returned as it is and not cached under this key.
    var cacheKey = name + "#slice" + border;
    if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

    // Build the border-baked sprite on top of the plain sprite via the same
    // cache path, but with the borders set.
    var plain = Load(name);
    if (plain == null || plain.texture == null) return plain;
    var texture = plain.texture;
    var sliced = Sprite.Create(texture,
      new Rect(0f, 0f, texture.width, texture.height),
      new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
      new Vector4(border, border, border, border));
    sliced.name = cacheKey;
    Cache[cacheKey] = sliced;
    return sliced;
  }

  /// <summary>Item/perk icon accessor (used by PerkIcons).</summary>
  public static Sprite PerkIcon(string name) { return Load(name); }

  // ---- Full-image art helpers (menu panels, headers, plaques) ---------------

  /// <summary>Public art loader for non-icon references (title header).</summary>
  public static Sprite Art(string name, bool mipmaps) { return Load(name, mipmaps); }

  /// <summary>
  /// Adds the menu's _depth art and then its _frame art as full-size layers. The frame is added
  /// later, so it draws over the depth. AddFullLayer skips missing art.
  /// </summary>
  private static void AddDepthAndFrame(GameObject panel, string menuName) {
    AddFullLayer(panel, "stone-depth", Load(menuName + "_depth"));
    AddFullLayer(panel, "stone-frame", Load(menuName + "_frame"));
  }

  /// <summary>
  /// Stretches over the whole panel with zero offsets and ignores raycasts. A null panel or sprite
  /// does nothing.
  /// </summary>
  private static void AddFullLayer(GameObject panel, string name, Sprite sprite) {
    if (panel == null || sprite == null) return;
    var go = new GameObject(name);
    go.transform.SetParent(panel.transform, false);
    var rect = go.AddComponent<RectTransform>();
    rect.anchorMin = Vector2.zero;
    rect.anchorMax = Vector2.one;
    rect.offsetMin = Vector2.zero;
    rect.offsetMax = Vector2.zero;
    var image = go.AddComponent<Image>();
    image.sprite = sprite;
    image.type = Image.Type.Simple;
    image.raycastTarget = false;
  }

  /// <summary>
  ///  One piece of a stone name plaque that spans a 0..1 anchor range.
  ///  Pieces stick together edges-and-all, so the plaque reads as one strip.
  /// </summary>
  private static void AddPlaquePiece(Transform parent, Texture2D texture, Rect source,
                                     float anchorMinX, float anchorMaxX,
                                     float left, float right) {
    var go = new GameObject("plaque-piece");
    go.transform.SetParent(parent, false);
    var rect = go.AddComponent<RectTransform>();
    // The piece spans its anchors horizontally and fills the full height; left and right are pixel
    // offsets from those anchors. Each piece creates its own uncached Sprite from the source
    // rectangle of the shared texture.
    rect.anchorMin = new Vector2(anchorMinX, 0f);
    rect.anchorMax = new Vector2(anchorMaxX, 1f);
    rect.offsetMin = new Vector2(left, 0f);
    rect.offsetMax = new Vector2(right, 0f);
    var image = go.AddComponent<Image>();
    image.sprite = Sprite.Create(texture, source, new Vector2(0.5f, 0.5f), 100f, 0,
                                 SpriteMeshType.FullRect);
    image.type = Image.Type.Simple;
    image.raycastTarget = false;
  }

  /// <summary>
  ///  Three-piece stone plaque (ornate left cap / flat middle / curled right
  ///  cap). The middle stretches to fit; the caps stay their true height.
  /// </summary>
  public static GameObject AddTitlePlaque(GameObject panel, float y, float width,
                                          float height) {
    // Returns null only for a null panel. Missing art still returns the empty root.
    if (panel == null) return null;
    var root = new GameObject("title-plaque");
    root.transform.SetParent(panel.transform, false);
    var rect = root.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 1f);
    rect.anchorMax = new Vector2(0.5f, 1f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = new Vector2(0f, y);
    rect.sizeDelta = new Vector2(width, height);

    var texture = Load("ui_title_plaque");
    if (texture == null || texture.texture == null) return root;
    var tex = texture.texture;
    // Each cap is up to 300 texels wide, or 30 percent of the texture width if that is smaller.
    // Example: a 1200x200 texture at height 80 gives cap 300 and rendered cap 80*300/200 = 120.
    // The left cap fills 0..120, the right cap the last 120, and the middle, texels 300 to 900,
    // stretches across the rest.
    var cap = Mathf.Min(300f, tex.width * 0.3f);
    var renderedCap = height * cap / tex.height;
    // The left cap anchors both edges at 0 and extends renderedCap to the right. The middle
    // anchors 0..1 and is inset by renderedCap on each side. The right cap anchors at 1 and
    // extends left. So the three meet edge to edge at any width.
    AddPlaquePiece(root.transform, tex, new Rect(0f, 0f, cap, tex.height),
                   0f, 0f, 0f, renderedCap);
    AddPlaquePiece(root.transform, tex, new Rect(cap, 0f, tex.width - 2f * cap, tex.height),
                   0f, 1f, renderedCap, -renderedCap);
    AddPlaquePiece(root.transform, tex, new Rect(tex.width - cap, 0f, cap, tex.height),
                   1f, 1f, -renderedCap, 0f);
    return root;
  }

  /// <summary>
  ///  Decorative header image, anchored top-center and scaled to the given
  ///  width while keeping its aspect.
  /// </summary>
  public static GameObject AddHeaderArt(GameObject panel, string name, float y, float width) {
    // Loaded with mipmaps. A missing panel or missing art returns null and creates nothing. The
    // height keeps the art's aspect: a 1024x256 sprite at width 600 becomes 150 tall.
    var sprite = panel != null ? Load(name, true) : null;
    if (sprite == null) return null;
    var root = new GameObject("title-header");
    root.transform.SetParent(panel.transform, false);
    var rect = root.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 1f);
    rect.anchorMax = new Vector2(0.5f, 1f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = new Vector2(0f, y);
    rect.sizeDelta = new Vector2(width, width * sprite.rect.height / sprite.rect.width);
    var image = root.AddComponent<Image>();
    image.sprite = sprite;
    image.raycastTarget = false;
    return root;
  }

  /// <summary>
  ///  A sliced sprite with explicit texel borders, for art whose painted
  ///  ornate edges must stay intact while the middle stretches - used for
  ///  both buttons of the portal prompt pair.
  /// </summary>
  public static Sprite Sliced(string name, Vector4 border) {
    // Like LoadSliced, but each side gets its own border (Unity's order is left, bottom, right,
    // top), and the Vector4's text forms part of the key.
    var cacheKey = name + "#slice" + border.ToString();
    if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
    var plain = Load(name);
    if (plain == null || plain.texture == null) return plain;
    var texture = plain.texture;
    var sliced = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
      new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
    sliced.name = cacheKey;
    Cache[cacheKey] = sliced;
    return sliced;
  }

  /// <summary>
  ///  Skin an already-sized UI object (a portal button) with sliced stone art.
  ///  pixelsPerUnitMultiplier makes the sprite sheet its source height per
  ///  Unity unit, so the ornate edges render at native size instead of being
  ///  stretched until the caps lose their shape.
  /// </summary>
  public static void SkinWithArt(GameObject go, string name, Vector4 border,
                                 float elementHeight) {
    // A null object or missing art leaves the object untouched; otherwise an existing Image is
    // reused.
    if (go == null) return;
    var sprite = Sliced(name, border);
    if (sprite == null) return;
    var image = go.GetComponent<Image>() ?? go.AddComponent<Image>();
    image.sprite = sprite;
    image.type = Image.Type.Sliced;
    image.color = Color.white;
    // Example: a 128-texel-tall texture on a 64-high element gives multiplier 2. Heights of 1 or
    // less keep 1, and the result never drops below 0.1.
    image.pixelsPerUnitMultiplier =
      elementHeight > 1f ? Mathf.Max(0.1f, sprite.texture.height / elementHeight) : 1f;
    // Applied here so every button skinned this way keeps its art readable while disabled.
    KeepArtVisibleWhenDisabled(go);
  }

  /// <summary>
  ///  A disabled Button tints its graphic with disabledColor (ColorTint
  ///  transition). Art-skinned buttons must keep their art visible while
  ///  clicks are suppressed, so the disabled tint stays light and opaque.
  /// </summary>
  public static void KeepArtVisibleWhenDisabled(GameObject go) {
    // Only disabledColor changes, and objects without a Button are left alone. Under ColorTint the
    // color multiplies the art, so 0.78 grey at 0.95 alpha dims it slightly instead of hiding it.
    var button = go != null ? go.GetComponent<Button>() : null;
    if (button == null) return;
    var colors = button.colors;
    colors.disabledColor = new Color(0.78f, 0.78f, 0.8f, 0.95f);
    button.colors = colors;
  }
}
