using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Drives the reveal beat on a notification. This overlays the shown text with
/// its Runic rendering in the game's own rune font, fading the runes out as the
/// legible line fades in. Runes lead, the sentence follows.
/// </summary>
public class RuneReveal : MonoBehaviour
{
    /// <summary>
    /// Timeline: runes alone for 0 to 0.45 s, then a crossfade until 1.35 s.
    /// </summary>
    private const float Hold = 0.45f; // seconds - let the Runic register alone
    private const float Fade = 0.9f;  // seconds - the crossfade

    private Text _text;
    private RectTransform _textRect;
    private CanvasGroup _group;
    private TextMeshProUGUI _runes;
    private RectTransform _runesRect;
    private float _start;
    private bool _running;

    /// <summary>Plays the Runic-then-fade over a just-shown notification text.</summary>
    public static void Play(Text text)
    {
        if (text == null) return;

        // The game's own rune font, taken from the text viewer.
        var font = TextViewer.instance != null && TextViewer.instance.m_runeText != null
            ? TextViewer.instance.m_runeText.font
            : null;
        if (font == null) return; // no rune font: show the plain sentence

        // Reusing the component makes a repeated Play restart the reveal instead of stacking
        // overlays.
        var reveal = text.GetComponent<RuneReveal>();
        if (reveal == null) reveal = text.gameObject.AddComponent<RuneReveal>();
        reveal.Begin(text, font);
    }

    private void Begin(Text text, TMP_FontAsset font)
    {
        _text = text;
        _textRect = text.rectTransform;

        if (_group == null)
        {
            _group = text.GetComponent<CanvasGroup>();
            if (_group == null) _group = text.gameObject.AddComponent<CanvasGroup>();
        }

        if (_runes == null)
        {
            var go = new GameObject("rune-reveal");
            go.transform.SetParent(text.transform.parent, false);
            // Placing the object one sibling after the text draws the runes on top of it.
            go.transform.SetSiblingIndex(text.transform.GetSiblingIndex() + 1);
            _runesRect = go.AddComponent<RectTransform>();
            _runes = go.AddComponent<TextMeshProUGUI>();
            // Keeps the overlay from intercepting clicks meant for the UI beneath.
            _runes.raycastTarget = false;
            _runes.richText = true;
            _runes.enableWordWrapping = true;
            _runes.alignment = TextAlignmentOptions.TopLeft;
        }

        _runes.font = font;
        _runes.fontSize = text.fontSize;
        _runes.color = new Color(1f, 0.80f, 0.42f, 1f); // gold
        _runes.text = Loc.Latinize(text.text);
        _runes.gameObject.SetActive(true);

        // Unscaled time keeps the reveal running while game time is paused or slowed.
        _start = Time.unscaledTime;
        _running = true;
        // Applying 0 at once hides the sentence on the very first frame, before any Update runs.
        Apply(0f);
    }

    private void Update()
    {
        if (!_running) return;

        float elapsed = Time.unscaledTime - _start;
        // Example: at 0.9 s, k = (0.9 - 0.45) / 0.9 = 0.5, so the sentence and the runes are both
        // at half alpha.
        float k = elapsed <= Hold ? 0f : Mathf.Clamp01((elapsed - Hold) / Fade);
        Apply(k);

        if (k >= 1f)
        {
            _running = false;
            if (_runes != null) _runes.gameObject.SetActive(false);
        }
    }

    private void Apply(float k)
    {
        // Keep the Runic sized and placed exactly like the sentence; crossfade over it.
        if (_runesRect != null && _textRect != null)
        {
            // Layout is re-copied every frame so the runes follow the text if its rect changes
            // mid-reveal.
            _runesRect.anchorMin = _textRect.anchorMin;
            _runesRect.anchorMax = _textRect.anchorMax;
            _runesRect.pivot = _textRect.pivot;
            _runesRect.anchoredPosition = _textRect.anchoredPosition;
            _runesRect.sizeDelta = _textRect.sizeDelta;
        }
        if (_group != null) _group.alpha = k;
        if (_runes != null)
        {
            var c = _runes.color;
            c.a = 1f - k;
            _runes.color = c;
        }
    }

    /// <summary>
    /// If the text is hidden mid-fade, this stops the sentence from staying partly transparent.
    /// </summary>
    private void OnDisable()
    {
        // When the frame hides, restore the default so the next show is clean.
        if (_group != null) _group.alpha = 1f;
        if (_runes != null) _runes.gameObject.SetActive(false);
        _running = false;
    }
}
