// The example host's verbs for building, using objects and the panels: place, interact, ui, click,
// give, lang.
using System;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ClassObeliskHost
{
    public partial class HostSession
    {
        /// <summary>
        /// Registers each verb under its name in _verbs; assigning by index means a later
        /// registration under the same name replaces an earlier one.
        /// </summary>
        partial void AddObeliskVerbs()
        {
            _verbs["place"] = Place;
            _verbs["interact"] = Interact;
            _verbs["ui"] = Ui;
            _verbs["click"] = Click;
            _verbs["give"] = Give;
            _verbs["lang"] = args =>
            {
                // With no argument the language falls back to English, and one frame is stepped
                // before the selected language is read back for the reply.
                Localization.instance.SetLanguage(args.Length > 0 ? args[0] : "English");
                EngineLoop.Step(FrameSeconds);
                return "language " + Localization.instance.GetSelectedLanguage();
            };
        }

        /// <summary>
        /// give ITEM [AMOUNT]: looks the item up in ObjectDB and adds AMOUNT, by default 1, to the
        /// player's inventory, so "give Wood 5" adds five Wood; the amount is parsed with the
        /// current culture and throws on text that is not a number.
        /// </summary>
        private static string Give(string[] args)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
            if (prefab == null) return "no item " + args[0];
            int amount = args.Length > 1 ? int.Parse(args[1]) : 1;
            Player.m_localPlayer.GetInventory().AddItem(prefab, amount);
            return "gave " + amount + " " + args[0];
        }

        /// <summary>Builds a hammer piece in front of the player, paying its recipe as the game does.</summary>
        private static string Place(string[] args)
        {
            string name = string.Join(" ", args);
            // The words are joined back with spaces so that a multi-word display name can match; a
            // piece matches by its prefab name or its localized name, both ignoring case.
            CustomPiece custom = PieceManager.Instance.GetPieces("Hammer").FirstOrDefault(p =>
                p.PiecePrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                Localization.instance.Localize(p.Piece.m_name).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (custom == null)
                return "no piece " + name + " in the hammer menu (" +
                       string.Join(", ", PieceManager.Instance.GetPieces("Hammer").Select(p => p.PiecePrefab.name)) + ")";
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            // Every requirement is checked before anything is removed, so a shortfall leaves the
            // inventory untouched: a piece needing 10 Wood with 6 held returns "needs 10 Wood, has
            // 6".
            foreach (Piece.Requirement req in custom.Piece.m_resources)
            {
                // Inventory counts and removals go by the item's shared name, while the replies
                // show the resource's prefab name.
                string item = req.m_resItem.m_itemData.m_shared.m_name;
                if (inventory.CountItems(item) < req.m_amount)
                    return "cannot place " + name + ": needs " + req.m_amount + " " + req.m_resItem.name +
                           ", has " + inventory.CountItems(item);
            }
            foreach (Piece.Requirement req in custom.Piece.m_resources)
                inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            // The piece goes 2 m ahead of the player at identity rotation, made with
            // Object.Instantiate from the custom piece's prefab.
            Vector3 at = player.transform.position + player.transform.forward * 2f;
            GameObject placed = Object.Instantiate(custom.PiecePrefab, at, Quaternion.identity);
            return "placed " + placed.name + " at " + at + "; paid " +
                   string.Join(", ", custom.Piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
        }

        /// <summary>The player uses the nearest object of that name.</summary>
        private static string Interact(string[] args)
        {
            string name = string.Join(" ", args);
            Player player = Player.m_localPlayer;
            // Candidates are active Interactable components other than the player whose object
            // name starts with the words, ignoring case; the one nearest the player wins.
            GameObject target = Object.FindObjectsOfType<MonoBehaviour>()
                .Where(c => c is Interactable && c.gameObject.activeInHierarchy && c.gameObject != player.gameObject &&
                            c.gameObject.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.gameObject)
                .OrderBy(go => Vector3.Distance(go.transform.position, player.transform.position))
                .FirstOrDefault();
            if (target == null) return "nothing named " + name + " to use";
            bool used = player.Interact(target, false, false);
            // What the use changed shows on the next frame.
            EngineLoop.Step(FrameSeconds);
            return used ? "used " + target.name : "nothing happened using " + target.name;
        }

        /// <summary>The open panels: their texts and buttons, in order.</summary>
        private static string Ui(string[] args)
        {
            var sb = new StringBuilder();
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>().Where(c => c.gameObject.activeInHierarchy))
            {
                // Only root canvases are listed: a canvas with a canvas above it is skipped here
                // and described once, under its root.
                if (canvas.transform.parent != null && canvas.transform.parent.GetComponentInParent<Canvas>() != null) continue;
                sb.AppendLine("panel " + canvas.name);
                Describe(canvas.transform, sb);
            }
            return sb.Length == 0 ? "no panel open" : sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Walks the hierarchy depth first, skipping any object that is itself inactive along with
        /// everything under it.
        /// </summary>
        private static void Describe(Transform t, StringBuilder sb)
        {
            if (!t.gameObject.activeSelf) return;
            Button button = t.GetComponent<Button>();
            if (button != null)
            {
                sb.AppendLine("  [" + Label(button) + "]" + (button.interactable ? "" : " (off)"));
                // A button stops the descent, so the Text inside it is not printed a second time
                // beneath its label.
                return;
            }
            Text text = t.GetComponent<Text>();
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
                sb.AppendLine("  " + text.text.Replace("\n", "\n  "));
            for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), sb);
        }

        private static string Label(Button button)
        {
            // Inactive Text children count too; the first non-empty one is the label, with line
            // breaks flattened to spaces, else the button's object name.
            Text label = button.GetComponentsInChildren<Text>(true).FirstOrDefault(l => !string.IsNullOrEmpty(l.text));
            return label != null ? label.text.Replace("\n", " ") : button.name;
        }

        /// <summary>Clicks the first open button whose label is, or else holds, the text.</summary>
        private static string Click(string[] args)
        {
            string text = string.Join(" ", args);
            // Only active, interactable buttons can be clicked.
            var open = Object.FindObjectsOfType<Button>().Where(b => b.gameObject.activeInHierarchy && b.interactable).ToList();
            // A label that is the text itself wins over one that only holds it.
            Button button = open.FirstOrDefault(b => Label(b).Equals(text, StringComparison.OrdinalIgnoreCase))
                            ?? open.FirstOrDefault(b => Label(b).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (button == null) return "no button " + text;
            // The label is read before the click, so the reply names the button as it read before
            // its handler ran.
            string label = Label(button);
            button.onClick.Invoke();
            EngineLoop.Step(FrameSeconds);
            return "clicked " + label;
        }
    }
}
