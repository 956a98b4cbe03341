using UnityEngine;
using UnityEngine.UI;
using ValheimClassObelisk;

/// <summary>
/// The class-picking panel's hero art: a gallery of hero portraits, five to a row, each
/// beneath its own nameplate, and a detail view showing one hero large. Active classes
/// glow gold; the rest are tinted grey.
/// </summary>
public static class ClassHeroArt
{
    private const float HeroAspect = 0.7442748f;
    private const float TileHeroHeight = 244f;
    // Each nameplate sits at the top of its cell, with the hero a small gap below it.
    private const float NameplateWidth = 244f;
    private const float NameplateHeight = 54.9404f;
    private const float NameplateGap = 4f;
    private const float DetailPlateWidth = 330f;
    private const int cols = 5;

    private static GameObject _gallery;
    private static Text _caption;
    private static GameObject _detail;
    private static Image _detailHero;
    private static Image _detailGlow;
    private static GameObject _detailPlate;
    // Whether the detail plate was built for an active class, so it can be rebuilt when that changes.
    private static bool _detailPlateActive;
    private static string _shown;

    private static readonly Color GlowGold = new Color(0.95f, 0.75f, 0.35f, 0.85f);
    private static readonly Color Dimmed = new Color(0.62f, 0.62f, 0.62f, 1f);
    private static readonly System.Collections.Generic.List<Tile> Tiles = new System.Collections.Generic.List<Tile>();

    private sealed class Tile
    {
        public string ClassName;
        public Button Button;
        public Image Glow;
    }

    /// <summary>
    /// Spaces are dropped and the name lower-cased, so "Blood Mage" gives "hero_bloodmage".
    /// </summary>
    public static string Key(string className) => "hero_" + (className ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();

    // The portrait matching the player's model comes first, then the shared one.
    private static Sprite Hero(string className, string suffix, Player player)
    {
        // Model 1 picks the "_f" art; any other model, or no player, picks "_m".
        string gender = player != null && player.GetPlayerModel() == 1 ? "_f" : "_m";
        return UiStone.Art(Key(className) + gender + suffix, true) ?? UiStone.Art(Key(className) + suffix, true);
    }

    public static bool ShowingGallery => _gallery != null && _gallery.activeSelf;

    /// <summary>Lays out the heroes five to a row, each under its own nameplate, with a caption below. Clicking a hero calls pick.</summary>
    public static void CreateGallery(Transform panel, Player player, System.Func<GameObject, string, float, float, float, float, GameObject> nameplate, System.Action<string> pick)
    {
        // The tiles of an earlier panel are dropped first, so Refresh only touches this panel's
        // tiles.
        Tiles.Clear();

        _gallery = new GameObject("HeroGallery");
        _gallery.transform.SetParent(panel, false);
        var rect = _gallery.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.083f, 0.15f);
        rect.anchorMax = new Vector2(0.917f, 0.835f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var order = UiStone.ObeliskOrder;
        for (int i = 0; i < order.Length; ++i)
            Tiles.Add(CreateTile(_gallery.transform, player, order[i], i % cols, i / cols, nameplate, pick));

        var text = Jotunn.Managers.GUIManager.Instance.CreateText(string.Empty, panel,
            new Vector2(0.5f, 0.08f), new Vector2(0.5f, 0.08f), new Vector2(0f, 44f),
            Jotunn.Managers.GUIManager.Instance.AveriaSerif, 17, new Color(0.85f, 0.85f, 0.85f, 1f), true, Color.black, 1100f, 50f, false);
        // With the world position kept, the caption stays where it was placed against the panel,
        // but it now hides along with the gallery.
        text.transform.SetParent(_gallery.transform, true);
        _caption = text.GetComponent<Text>();
        _caption.alignment = TextAnchor.MiddleCenter;
        _caption.fontStyle = FontStyle.Italic;
        _caption.horizontalOverflow = HorizontalWrapMode.Wrap;
        _caption.raycastTarget = false;

        // A new gallery is active, so this first Refresh tints the tiles and fills the caption.
        Refresh(player);
    }

    private static Tile CreateTile(Transform parent, Player player, string className, int column, int row, System.Func<GameObject, string, float, float, float, float, GameObject> nameplate, System.Action<string> pick)
    {
        var cell = new GameObject("Cell_" + className);
        cell.transform.SetParent(parent, false);
        var cellRect = cell.AddComponent<RectTransform>();
        // Only two rows are laid out: row 0 fills the top half of the gallery and every later row
        // shares the bottom half, so classes from the eleventh on would overlap the second row.
        cellRect.anchorMin = new Vector2(column / (float)cols, row == 0 ? 0.5f : 0f);
        cellRect.anchorMax = new Vector2((column + 1) / (float)cols, row == 0 ? 1f : 0.5f);
        cellRect.offsetMin = Vector2.zero;
        cellRect.offsetMax = Vector2.zero;

        // The hero root is the button, pinned to the top of the cell just below the plate.
        // The glow sits behind the hero, sharing its top edge so the two line up.
        var heroRoot = new GameObject("Hero_" + className);
        heroRoot.transform.SetParent(cell.transform, false);
        var heroRect = heroRoot.AddComponent<RectTransform>();
        heroRect.anchorMin = heroRect.anchorMax = new Vector2(0.5f, 1f);
        heroRect.pivot = new Vector2(0.5f, 1f);
        heroRect.sizeDelta = new Vector2(145.28244f, TileHeroHeight);
        // This offset puts the hero's top 58.94 below the cell top, from 54.9404 for the plate
        // plus a gap of 4.
        heroRect.anchoredPosition = new Vector2(0f, -(NameplateHeight + NameplateGap));

        // A nearly transparent image so the whole area takes clicks, not just the drawn pixels.
        var hitTarget = heroRoot.AddComponent<Image>();
        hitTarget.color = new Color(0f, 0f, 0f, 0.01f);

        var glow = Picture(heroRoot.transform, "Glow", Hero(className, "_glow", player), TileHeroHeight);
        var hero = Picture(heroRoot.transform, "Hero", Hero(className, string.Empty, player), TileHeroHeight);
        // The glow is created before the hero, so as the earlier sibling it draws behind it.
        glow.color = GlowGold;

        var button = heroRoot.AddComponent<Button>();
        // The tint goes to the hero image, so the hit target and the glow keep their own colours.
        button.targetGraphic = hero;
        button.transition = Selectable.Transition.ColorTint;
        button.onClick.AddListener(() => pick(className));
        heroRoot.AddComponent<ButtonHoverEffect>();

        var plate = nameplate(cell, className, 0f, 0f, NameplateWidth, NameplateHeight);
        var plateRect = plate != null ? plate.GetComponent<RectTransform>() : null;
        if (plateRect != null)
        {
            plateRect.anchorMin = plateRect.anchorMax = new Vector2(0.5f, 1f);
            // The plate is centred half its height below the cell top, so it spans 0 to -54.94 and
            // ends just above the hero.
            plateRect.anchoredPosition = new Vector2(0f, -NameplateHeight / 2f);
        }

        return new Tile { ClassName = className, Button = button, Glow = glow };
    }

    private static void BuildDetailPlate(Player player)
    {
        // Destroy only takes effect at the end of the frame, so the old and new plates briefly
        // exist together.
        if (_detailPlate != null)
            Object.Destroy(_detailPlate);

        var playerData = player != null ? PlayerClassManager.GetPlayerData(player) : null;
        // Records the state the new plate is built for, so that Refresh can tell when it goes
        // stale.
        _detailPlateActive = playerData != null && playerData.IsClassActive(_shown);
        _detailPlate = UiStone.CreateNameplate(_detail, _shown, player, 0f, 0f, DetailPlateWidth);
        var plateRect = _detailPlate.GetComponent<RectTransform>();
        // Anchored above the hero, which stands on the left of the panel.
        plateRect.anchorMin = plateRect.anchorMax = new Vector2(0.23f, 0.835f);
        plateRect.anchoredPosition = Vector2.zero;
        // The plate from CreateNameplate must carry a Button, or this line throws.
        _detailPlate.GetComponent<Button>().enabled = false; // display only
    }

    /// <summary>Builds the hidden detail view: one hero, large, with its glow behind it.</summary>
    public static Transform CreateDetail(Transform panel)
    {
        _detail = new GameObject("ClassDetail");
        _detail.transform.SetParent(panel, false);
        var rect = _detail.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        // The hero takes the left part of the panel.
        var heroRoot = new GameObject("DetailHero");
        heroRoot.transform.SetParent(_detail.transform, false);
        var heroRect = heroRoot.AddComponent<RectTransform>();
        heroRect.anchorMin = new Vector2(0.09f, 0.2f);
        heroRect.anchorMax = new Vector2(0.37f, 0.8f);
        heroRect.offsetMin = Vector2.zero;
        heroRect.offsetMax = Vector2.zero;
        // The glow is added first so it draws behind the hero.
        _detailGlow = Layer(heroRoot.transform, "Glow");
        _detailHero = Layer(heroRoot.transform, "Hero");
        _detailGlow.color = GlowGold;

        _detail.SetActive(false);
        // With nothing shown, the first ShowClass always loads the sprites and builds the plate.
        _shown = null;
        return _detail.transform;
    }

    /// <summary>
    /// Updates the glows, button tints and caption for the player's active classes,
    /// and rebuilds the detail plate when the shown class's active state has changed.
    /// </summary>
    public static void Refresh(Player player)
    {
        var playerData = player != null ? PlayerClassManager.GetPlayerData(player) : null;
        if (_detail != null && _detail.activeSelf && _shown != null)
        {
            bool active = playerData != null && playerData.IsClassActive(_shown);
            // An Image with no sprite draws a solid rectangle, so the glow only shows when its art
            // exists.
            _detailGlow.enabled = active && _detailGlow.sprite != null;
            // The plate is built for one active state; rebuild it when that no longer holds.
            if (active != _detailPlateActive)
                BuildDetailPlate(player);
        }

        if (!ShowingGallery)
            return;

        foreach (var tile in Tiles)
        {
            bool active = playerData != null && playerData.IsClassActive(tile.ClassName);
            tile.Glow.enabled = active && tile.Glow.sprite != null;
            var colors = tile.Button.colors;
            colors.normalColor = active ? Color.white : Dimmed;
            colors.highlightedColor = Color.white;
            // The selected colour follows the normal one, so a clicked tile doesn't keep a
            // highlight afterwards.
            colors.selectedColor = colors.normalColor;
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            tile.Button.colors = colors;
        }

        if (_caption != null)
        {
            // Tells the player how many classes can be active, or that level 50 unlocks more.
            int max = Mathf.Clamp(ClassObeliskMod.MaxActiveClasses?.Value ?? 2, 1, 10);
            // The level 50 message appears only when more than one class is allowed and the player
            // can't yet select a second one, or has no class data.
            string slots = (max != 1 && (playerData == null || !playerData.CanSelectSecondClass()))
                ? Loc.T(max == 2 ? "Reach level 50 to unlock a second active class." : "Reach level 50 to unlock more active classes.")
                : max == 2 ? Loc.T("Up to 2 classes can be active.") : Loc.F("Up to {0} classes can be active.", max);
            _caption.text = Loc.T("Your active classes glow gold. Pick a hero to read about the class, activate it or open its Perk Upgrades.") + " " + slots;
        }
    }

    /// <summary>Hides the gallery and shows one class large, glow behind the hero, under its nameplate.</summary>
    public static void ShowClass(string className)
    {
        if (_gallery != null)
            _gallery.SetActive(false);
        if (_detail == null)
            return;
        _detail.SetActive(true);
        // Showing the same class again just reveals the view, without reloading its art or plate.
        if (className == _shown)
            return;
        _shown = className;
        _detailHero.sprite = Hero(className, string.Empty, Player.m_localPlayer);
        _detailGlow.sprite = Hero(className, "_glow", Player.m_localPlayer);
        _detailHero.enabled = _detailHero.sprite != null;
        // The plate is built before Refresh, so its recorded state already matches and Refresh
        // doesn't build it a second time.
        BuildDetailPlate(Player.m_localPlayer);
        Refresh(Player.m_localPlayer);
    }

    public static void ShowGallery(Player player)
    {
        if (_detail != null)
            _detail.SetActive(false);
        if (_gallery != null)
            _gallery.SetActive(true);
        // With nothing shown, Refresh leaves the hidden detail view alone, and the next ShowClass
        // reloads even the same class.
        _shown = null;
        Refresh(player);
    }

    /// <summary>Called when the panel is torn down, since its objects are gone with it.</summary>
    public static void Forget()
    {
        Tiles.Clear();
        _gallery = null;
        _caption = null;
        _detail = null;
        _detailHero = null;
        _detailGlow = null;
        _detailPlate = null;
        _shown = null;
        // Close any star panel left open with it.
        StarPanel.CloseIfOpen();
    }

    private static Image Layer(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        var image = go.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private static Image Picture(Transform parent, string name, Sprite art, float height)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        // The width follows the hero aspect: 244 × 0.7442748 ≈ 181.6.
        rect.sizeDelta = new Vector2(height * HeroAspect, height);
        rect.anchoredPosition = Vector2.zero;
        var image = go.AddComponent<Image>();
        image.sprite = art;
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.enabled = image.sprite != null;
        return image;
    }
}
