// The star-rank panel of a class: its points, and each perk group's rank with its values, raised by Upgrade or all reset for spare XP.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimClassObelisk;

public static class StarPanel
{
    /// <summary>
    /// Each row is spaced this far below the last and drawn 8 units shorter, which leaves a gap;
    /// for example, row 2 sits at y = -140 - 2 * 104 = -348.
    /// </summary>
    private const float RowHeight = 104f;

    /// <summary>
    /// Only one panel exists at a time, and these fields hold it: the root and panel objects, the
    /// class it shows, and the points line that TickHeader updates. CloseIfOpen clears them all
    /// together.
    /// </summary>
    private static GameObject _root;
    private static GameObject _panel;
    private static string _class;
    private static Text _header;

    public static void OpenFor(string className)
    {
        // Any open panel is closed first, so calling this again rebuilds the panel from scratch,
        // as Reopen relies on.
        CloseIfOpen();
        // An empty or null class name leaves no panel open, because the earlier one has already
        // been closed.
        if (string.IsNullOrEmpty(className))
            return;
        _class = className;
        _root = new GameObject("StarPanel");
        _root.AddComponent<RectTransform>();
        _root.AddComponent<Canvas>();
        _panel = UiStone.CreatePanel(_root.transform, 1000f, 760f, 1f);
        UiStone.SetHeaderRune(_panel, className);
        ClassObeliskInteract.MakeLabel(_panel.transform, Loc.T("Star Perks") + " · " + Loc.T(className), new Vector2(0.5f, 1f), new Vector2(0f, -40f), 26, 700f, 44f);
        _header = ClassObeliskInteract.MakeLabel(_panel.transform, string.Empty, new Vector2(0.5f, 1f), new Vector2(0f, -80f), 17, 800f, 30f);

        Player player = Player.m_localPlayer;
        int row = 0;
        // Groups() filters out groups without rankable values, so rows are numbered only among the
        // groups shown.
        foreach (string group in Groups())
        {
            BuildRow(player, group, new Vector2(0f, -140f - row * RowHeight));
            row++;
        }
        // The reset button shows its XP cost; Reset performs the charge-and-reset and then
        // rebuilds the panel.
        ClassObeliskInteract.MakeButton(_panel.transform, Loc.F("-{0} XP", ClassStarManager.ResetCostXp), new Vector2(0.5f, 0f), new Vector2(-120f, 40f), Reset);
        ClassObeliskInteract.MakeButton(_panel.transform, Loc.T("Close"), new Vector2(0.5f, 0f), new Vector2(120f, 40f), CloseIfOpen);
        // This fills the points line right away instead of waiting for the next per-frame call.
        TickHeader();
    }

    public static void CloseIfOpen()
    {
        if (_root == null)
            return;
        // Destroying the root also removes the panel, every row and the labels under it. The
        // fields are then nulled so TickHeader stops working on a closed panel.
        Object.Destroy(_root);
        _root = null;
        _panel = null;
        _header = null;
        _class = null;
    }

    /// <summary>Keeps the points line current while the panel is open (every frame for the local player).</summary>
    public static void TickHeader()
    {
        // With no panel open there is no header, so each frame call returns here.
        if (_header == null)
            return;
        Player player = Player.m_localPlayer;
        List<string> groups = Groups().ToList();
        int discovered = groups.Count(g => ClassStarManager.IsGroupUnlocked(player, _class, g));
        string text = Loc.F("{0} unspent point(s)  ·  {1} of {2} perks discovered",
            ClassStarManager.GetAvailablePoints(player, _class), discovered, groups.Count);
        // The text is assigned only when it differs, so an unchanged count is not written again
        // every frame.
        if (_header.text != text)
            _header.text = text;
    }

    // The class's perk groups that have a value to rank.
    private static IEnumerable<string> Groups()
    {
        return ClassStarManager.RankableGroupsFor(_class).Where(ClassStarManager.HasRankableValues);
    }

    private static void BuildRow(Player player, string group, Vector2 position)
    {
        GameObject row = new GameObject("star-row");
        row.transform.SetParent(_panel.transform, false);
        RectTransform rect = row.AddComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(900f, RowHeight - 8f);
        UiStone.StyleAsStone(row, true, 0.9f);

        string name = Loc.T(ClassStarManager.GetGroupName(group));
        string level = Loc.F("Level {0}", ClassStarManager.GetGroupLevel(group));
        // A group not yet unlocked shows only its level and "???", with no name, values or button.
        if (!ClassStarManager.IsGroupUnlocked(player, _class, group))
        {
            ClassObeliskInteract.MakeLabel(row.transform, level + " – ???", new Vector2(0.5f, 0.5f), Vector2.zero, 18, 860f, 40f);
            return;
        }
        // The rank is read when the row is built; the Upgrade button below asks for exactly one
        // rank above it.
        int rank = ClassStarManager.GetGroupRank(player, _class, group);
        ClassObeliskInteract.MakeLabel(row.transform, name + "  (" + level + ")  " + Loc.T("Lv") + " " + rank + "/" + ClassStarManager.MaxRank,
            new Vector2(0.4f, 0.75f), Vector2.zero, 19, 680f, 30f);
        List<string> values = new List<string>();
        // Each value line is its column, an optional row label, then its values, all on one line.
        foreach (ClassStarManager.RankValue value in ClassStarManager.DescribeRankList(group))
            values.Add(Loc.T(value.Column) + (string.IsNullOrEmpty(value.Row) ? string.Empty : " " + Loc.T(value.Row)) + ": " + value.Values);
        Text lines = ClassObeliskInteract.MakeLabel(row.transform, string.Join("\n", values.ToArray()), new Vector2(0.4f, 0.35f), Vector2.zero, 15, 680f, 56f);
        lines.alignment = TextAnchor.UpperLeft;
        if (rank >= ClassStarManager.MaxRank)
            ClassObeliskInteract.MakeLabel(row.transform, Loc.T("Max"), new Vector2(0.88f, 0.5f), Vector2.zero, 19, 160f, 40f);
        else
            ClassObeliskInteract.MakeButton(row.transform, Loc.T("Upgrade"), new Vector2(0.88f, 0.5f), Vector2.zero, () => Raise(group, rank + 1));
    }

    private static void Raise(string group, int rank)
    {
        // The class is read before the call because Reopen starts by closing the panel, which
        // clears _class.
        string cls = _class;
        bool done = ClassStarManager.TrySetRank(Player.m_localPlayer, cls, group, rank, out string message);
        Reopen(cls, done, message);
    }

    private static void Reset()
    {
        string cls = _class;
        bool done = ClassStarManager.TryResetClass(Player.m_localPlayer, cls, out string message);
        Reopen(cls, done, message);
    }

    // Rebuilds the panel for the new ranks, then flashes the result over it.
    private static void Reopen(string className, bool done, string message)
    {
        // The panel is rebuilt whether the change succeeded or not, so it always shows the ranks
        // as they now stand.
        OpenFor(className);
        // The message goes onto the new panel, and a null translation becomes empty text.
        Text flash = ClassObeliskInteract.MakeLabel(_panel.transform, Loc.T(message) ?? string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 90f), 17, 900f, 30f);
        // Green marks a success and red marks a refusal.
        flash.color = done ? new Color(0.52f, 0.94f, 0.56f, 1f) : new Color(1f, 0.55f, 0.45f, 1f);
        flash.gameObject.AddComponent<StarPanelFlash>();
    }
}
