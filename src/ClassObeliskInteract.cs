// The Class Obelisk's use: hover text, and the class panel (hero gallery with the Active Classes section, class detail with its perks, activate/deactivate, Perk Upgrades).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimClassObelisk;

/// <summary>
/// All panel state is held in static fields. Open always calls Close first, so at most one class
/// panel exists at a time, shared by every obelisk instance.
/// </summary>
public class ClassObeliskInteract : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// The class names here must match the Descriptions and PerksOf keys exactly. A name with no
    /// entry gets an empty description and a null perk list.
    /// </summary>
    public static IEnumerable<string> ClassNames => UiStone.ObeliskOrder;

    // The two lines each class shows in its detail view (the English keys of LocRu).
    private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
    {
        { "Sword Master", "Blade specialists who reward clean timing, fast footwork, and precise melee pressure.\nBest for players who want swords and greatswords to feel precise, reactive, and rewarding." },
        { "Archer", "Expert marksmen with disciplined bow technique and practical crossbow mastery.\nBest for players who want ranged weapons to feel steady early, distinct by weapon type mid-game, and deadly at mastery." },
        { "Assassin", "Stealthy fighters who use knives, positioning, and toxins to end fights quickly.\nBest for players who want the class to build from light knife mastery into stealth burst and poison execution." },
        { "Crusher", "Heavy blunt weapon specialists who break armor, shake crowds, and turn slow weapons into decisive hits.\nBest for players who want both maces and two-handed hammers to receive a meaningful version of each perk tier." },
        { "Executioner", "Axe specialists who trade finesse for brutal chopping power, wounds, and relentless finishing pressure.\nBest for players who want axes to become their own class identity instead of living under Sword Master." },
        { "Brawler", "Bare-knuckle fighters who turn momentum, toughness, and close-range pressure into damage.\nBest for players who want fists to start modestly, become combo-driven, and finish with a clear mastery burst." },
        { "Bulwark", "Defensive specialists who control combat through shields, blocks, and retaliatory force.\nBest for players who want shield progression to feel defensive first, then increasingly forceful and reactive." },
        { "Lancer", "Spear and polearm specialists who win through reach, spacing, throws, and sweeping control.\nBest for players who want spears and polearms to share a class identity while preserving their different combat rhythms." },
        { "Warlock", "Blood magic specialists who turn health sacrifice, forbidden summons, and recovered life into dangerous sustained power.\nBest for players who want Blood Magic to revolve around deliberate health sacrifice, empowered summons, and earning windows of aggressive life recovery." },
        { "Wizard", "Elemental magic specialists who turn Eitr, spell momentum, and elemental affinities into sustained magical pressure.\nBest for players who want Elemental Magic to grow from efficient casting into sustained spell pressure and affinity-based Archmage auras." },
    };

    /// <summary>
    /// Destroying _root removes every label and button beneath it. The Text fields below are
    /// meaningful only while _root is non-null. _class stays null until a hero is picked, and
    /// ShowGallery leaves it set.
    /// </summary>
    private static GameObject _root;
    private static string _class;
    private static Text _info;
    private static Text _perks;
    private static Text _status;
    private static Text _toggleLabel;
    private static Text _section;

    public static bool IsOpen => _root != null;

    public string GetHoverName()
    {
        return Loc.T("Class Obelisk");
    }

    public string GetHoverText()
    {
        return Loc.T("Class Obelisk") + "\n[E] " + Loc.T("Select your combat class");
    }

    /// <summary>
    /// Only a plain press by the local player opens the panel. A held press or any other humanoid
    /// returns false. Past this check, user equals Player.m_localPlayer, so the cast to Player
    /// holds.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || user != Player.m_localPlayer)
            return false;
        Open((Player)user);
        return true;
    }

    /// <summary>
    /// Using an item on the obelisk is never handled.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Opens the class panel on the hero gallery.</summary>
    public static void Open(Player player)
    {
        // Any panel already open is destroyed before the new one is built, so the static fields
        // never point at two panels.
        Close();
        _root = new GameObject("ClassObeliskPanel");
        _root.AddComponent<RectTransform>();
        _root.AddComponent<Canvas>();
        GameObject panel = UiStone.CreatePanel(_root.transform, 1400f, 820f, 1f);
        UiStone.AddTitlePlaque(panel, -40f, 520f, 60f);
        MakeLabel(panel.transform, Loc.T("Select a Class"), new Vector2(0.5f, 1f), new Vector2(0f, -40f), 26, 500f, 50f);
        // The callback builds each gallery cell's nameplate for this player. Picking a hero passes
        // its class name to Show.
        ClassHeroArt.CreateGallery(panel.transform, player,
            (cell, className, x, y, width, height) => UiStone.CreateNameplate(cell, className, player, x, y, width), Show);
        // The Active Classes section sits above the gallery's top left and hides with it.
        _section = MakeLabel(panel.transform.Find("HeroGallery"), ActiveClasses(PlayerClassManager.GetPlayerData(player)), new Vector2(0.1f, 1f), new Vector2(0f, 65f), 14, 400f, 110f);
        // Upper-left alignment lets the multi-line section grow down from its header instead of
        // centring in its 110-pixel box.
        _section.alignment = TextAnchor.UpperLeft;

        // _info, _perks and _status are stacked at 80%, 48% and 20% of the detail's height, all at
        // 68% across. The three detail buttons share one anchor and are spread by -230, 0 and +230
        // pixels.
        Transform detail = ClassHeroArt.CreateDetail(panel.transform);
        _info = MakeLabel(detail, Loc.T("Select a class to view its description..."), new Vector2(0.68f, 0.8f), Vector2.zero, 17, 760f, 120f);
        _perks = MakeLabel(detail, string.Empty, new Vector2(0.68f, 0.48f), Vector2.zero, 16, 760f, 380f);
        _perks.alignment = TextAnchor.UpperLeft;
        _status = MakeLabel(detail, string.Empty, new Vector2(0.68f, 0.2f), Vector2.zero, 16, 760f, 40f);
        // _toggleLabel is kept so Refresh can switch it between Activate and Deactivate. The Perk
        // Upgrades lambda reads _class when clicked, so it opens for whichever hero is shown at
        // that moment.
        _toggleLabel = MakeButton(detail, Loc.T("Activate"), new Vector2(0.5f, 0.1f), new Vector2(-230f, 0f), Toggle);
        MakeButton(detail, Loc.T("Perk Upgrades"), new Vector2(0.5f, 0.1f), Vector2.zero, () => StarPanel.OpenFor(_class));
        MakeButton(detail, Loc.T("Back"), new Vector2(0.5f, 0.1f), new Vector2(230f, 0f), ShowGallery);
        // Close is parented to the panel, not the detail view, and sits 560 pixels right of
        // centre.
        MakeButton(panel.transform, Loc.T("Close"), new Vector2(0.5f, 0.06f), new Vector2(560f, 0f), Close);
    }

    public static void Close()
    {
        // With no panel open this returns at once, so repeated calls do nothing. Clearing _class
        // makes Toggle a no-op until a hero is picked again.
        if (_root == null)
            return;
        ClassHeroArt.Forget();
        Object.Destroy(_root);
        _root = null;
        _class = null;
    }

    // A hero was picked: its detail view, description, perks and activation state.
    private static void Show(string className)
    {
        _class = className;
        // The status line is cleared so a message left by Toggle for the previous class does not
        // carry over.
        _status.text = string.Empty;
        ClassHeroArt.ShowClass(className);
        // For a class missing from Descriptions, description stays null. Translate then returns an
        // empty string, and only the class name shows.
        Descriptions.TryGetValue(className, out string description);
        _info.text = Loc.T(className) + "\n" + Translate(description);
        Refresh();
    }

    private static string Translate(string lines)
    {
        // Each line is passed to Loc.T as its own key and the results are rejoined with newlines.
        // Every two-line Descriptions entry, such as Archer's, makes two Loc.T calls.
        if (string.IsNullOrEmpty(lines))
            return string.Empty;
        string[] parts = lines.Split('\n');
        for (int i = 0; i < parts.Length; i++)
            parts[i] = Loc.T(parts[i]);
        return string.Join("\n", parts);
    }

    private static void Refresh()
    {
        // Player data is read fresh on each call. With no player or no data, the class counts as
        // inactive and perks are built for level 0.
        Player player = Player.m_localPlayer;
        PlayerClassData data = player != null ? PlayerClassManager.GetPlayerData(player) : null;
        bool active = data != null && data.IsClassActive(_class);
        _toggleLabel.text = Loc.T(active ? "Deactivate" : "Activate");
        _perks.text = PerkDescriptionBuilder.Build(_class, PerksOf(_class), data != null ? data.GetClassLevel(_class) : 0);
        ClassHeroArt.Refresh(player);
    }

    // Back to the gallery, its Active Classes section brought up to date.
    private static void ShowGallery()
    {
        ClassHeroArt.ShowGallery(Player.m_localPlayer);
        // The section is rebuilt here because Toggle may have changed the active classes while the
        // detail view was showing.
        _section.text = ActiveClasses(PlayerClassManager.GetPlayerData(Player.m_localPlayer));
    }

    // The header, each active class's level and XP toward the next one, and a free class slot.
    private static string ActiveClasses(PlayerClassData data)
    {
        // The header always comes first. A null data object is treated as an empty list, which
        // adds the hint line.
        var lines = new List<string> { Loc.T("Active Classes") };
        List<string> active = data != null ? data.activeClasses : new List<string>();
        if (active.Count == 0)
            lines.Add(Loc.T("No active class selected. Visit a Class Obelisk to choose one."));
        foreach (string cls in active)
        {
            // data is non-null inside this loop, since a null data object leaves active as an
            // empty list.
            int level = data.GetClassLevel(cls);
            lines.Add(Loc.F("<color=yellow>{0} — Level {1}</color>", Loc.T(cls), level));
            // A class at the configured max level gets the Max Level Reached line and no XP line.
            if (level >= XPConfigManager.GetMaxLevel())
            {
                lines.Add(Loc.T("<color=#00FFFF>Max Level Reached</color>"));
                continue;
            }
            var (progress, next) = XPCurveHelper.GetXPProgress(data.GetClassXP(cls), level);
            // Example: progress 150 toward next 600 prints "XP: 150 / 600 (25%) to next level".
            lines.Add(Loc.F("<color=#00FFFF>XP: {0} / {1} ({2}%) to next level</color>", progress.ToString("F0"), next.ToString("F0"), (progress / next * 100f).ToString("F0")));
        }
        // max defaults to 1 without data. active.Count > 0 guarantees data is non-null before
        // CanSelectSecondClass is called. With one active class and max 2, the second-slot wording
        // is used. With max 3 and one or two active, the generic wording is used.
        int max = data != null ? data.GetMaxActiveClasses() : 1;
        if (active.Count > 0 && active.Count < max && data.CanSelectSecondClass())
            lines.Add(Loc.T(max == 2
                ? "<color=#FFD700><b>★ A second class slot is available — visit a Class Obelisk to activate one! ★</b></color>"
                : "<color=#FFD700><b>★ A class slot is available — visit a Class Obelisk to activate another class! ★</b></color>"));
        return string.Join("\n", lines);
    }

    // Activates the shown class, or drops it when it is active.
    private static void Toggle()
    {
        Player player = Player.m_localPlayer;
        // Toggle does nothing without a local player or a picked class.
        if (player == null || _class == null)
            return;
        PlayerClassData data = PlayerClassManager.GetPlayerData(player);
        if (data != null && data.IsClassActive(_class))
        {
            PlayerClassManager.DeactivateClass(player, _class);
            _status.text = string.Empty;
        }
        else
        {
            // AtLimit and NotUnlocked show their reasons. Error leaves the status text unchanged.
            // Any other result, including success, shows "Active".
            switch (PlayerClassManager.ActivateClass(player, _class))
            {
                case ClassActivationResult.AtLimit:
                    _status.text = Loc.T("Class limit reached - de-activate another class before picking a new one.");
                    break;
                case ClassActivationResult.NotUnlocked:
                    _status.text = Loc.T("Reach level 50 to unlock a second active class.");
                    break;
                case ClassActivationResult.Error:
                    break;
                default:
                    _status.text = Loc.T("Active");
                    break;
            }
        }
        // Refresh runs after either branch, so the button label and perk text match the new state.
        Refresh();
    }

    internal static List<PerkInfo> PerksOf(string className)
    {
        // Names must match case and spelling exactly. Any other name returns null, and Refresh
        // passes that null on to PerkDescriptionBuilder.Build.
        switch (className)
        {
            case "Sword Master": return SwordMasterPerkManager.Perks;
            case "Archer": return ArcherPerkManager.Perks;
            case "Crusher": return CrusherPerkManager.Perks;
            case "Assassin": return AssassinPerkManager.Perks;
            case "Executioner": return ExecutionerPerkManager.Perks;
            case "Brawler": return BrawlerPerkManager.Perks;
            case "Bulwark": return BulwarkPerkManager.Perks;
            case "Lancer": return LancerPerkManager.Perks;
            case "Warlock": return WarlockPerkManager.Perks;
            case "Wizard": return WizardPerkManager.Perks;
            default: return null;
        }
    }

    // ---- the panels' plain parts (also used by StarPanel) ----

    internal static Text MakeLabel(Transform parent, string text, Vector2 anchor, Vector2 position, int size, float width, float height)
    {
        // The same anchor is used for min and max, so the label is a fixed width-by-height box
        // offset by position from that point.
        GameObject go = Jotunn.Managers.GUIManager.Instance.CreateText(text, parent, anchor, anchor, position,
            Jotunn.Managers.GUIManager.Instance.AveriaSerif, size, new Color(0.95f, 0.92f, 0.84f, 1f), true, Color.black, width, height, false);
        Text label = go.GetComponent<Text>();
        label.alignment = TextAnchor.MiddleCenter;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        // With raycastTarget off, the label takes no clicks, so a click on a button's text reaches
        // the button's image beneath it.
        label.raycastTarget = false;
        return label;
    }

    /// <summary>A stone plaque button with a centred label; returns the label.</summary>
    internal static Text MakeButton(Transform parent, string text, Vector2 anchor, Vector2 position, System.Action onClick)
    {
        GameObject go = new GameObject("button");
        go.transform.SetParent(parent, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        // anchorMin equals anchorMax, so every button keeps this 200 by 44 size regardless of its
        // parent.
        rect.sizeDelta = new Vector2(200f, 44f);
        UiStone.StyleAsStone(go, true, 1f);
        Button button = go.AddComponent<Button>();
        // targetGraphic is whatever Image is on the object after StyleAsStone runs.
        button.targetGraphic = go.GetComponent<Image>();
        // The System.Action is wrapped in a lambda because onClick takes a UnityAction, a
        // different delegate type.
        button.onClick.AddListener(() => onClick());
        go.AddComponent<ButtonHoverEffect>();
        // The label is returned instead of the button, which lets Open keep the Activate label for
        // Refresh.
        return MakeLabel(go.transform, text, new Vector2(0.5f, 0.5f), Vector2.zero, 18, 200f, 44f);
    }
}
