namespace ValheimClassObelisk.Marks;

/// <summary>
/// A press held on one target for a set time.
/// </summary>
internal struct HoldPress
{
    /// <summary>
    /// As a struct, a copy keeps its own state. Held changes it, so it must be called on the stored
    /// value, not a copy.
    /// </summary>
    private bool _down;
    private int _target;
    private float _since;

    /// <summary>
    /// A hold that runs this far past what was needed is dropped without counting.
    /// </summary>
    private const float Late = 0.3f;

    /// <summary>Starts a hold on the target.</summary>
    public void Press(int target, float now)
    {
        _down = true;
        _target = target;
        _since = now;
    }

    /// <summary>
    /// True once the hold on the same target has lasted <paramref name="need"/> seconds, and not much
    /// longer; a different target or a hold that ran late drops it.
    /// </summary>
    public bool Held(int target, float now, float need)
    {
        // Never pressed, or already used: false.
        if (!_down)
        {
            return false;
        }

        // A different target ends the hold.
        if (target != _target)
        {
            _down = false;
            return false;
        }

        // Slack so rounding at exactly need still counts. Example, need 1.0, pressed at 10.0: at
        // 10.5 false and kept, at 11.1 true, at 11.4 false and dropped.
        if (now - _since < need - .0001f)
        {
            return false;
        }

        if (now - _since > need + Late)
        {
            _down = false;
            return false;
        }

        // Consumed, so a press yields true at most once.
        _down = false;
        return true;
    }
}

/// <summary>A comma list of numbers, handled as a set.</summary>
internal static class IdList
{
    /// <summary>
    /// Tokens that are not integers are dropped, duplicates keep the first position, and
    /// surrounding spaces are allowed. "3, x,3,-2" gives [3, -2].
    /// </summary>
    public static System.Collections.Generic.List<int> Parse(string text)
    {
        System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();
        if (string.IsNullOrEmpty(text))
        {
            return ids;
        }

        foreach (string token in text.Split(','))
        {
            if (int.TryParse(token, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int id) &&
                !ids.Contains(id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Parses the whole text on every call.
    /// </summary>
    public static bool Has(string text, int id) => Parse(text).Contains(id);

    public static string Add(string text, int id)
    {
        System.Collections.Generic.List<int> ids = Parse(text);
        if (ids.Contains(id))
        {
            // Left as given when nothing changes. Otherwise the text is rewritten in normalised
            // form, such as "3,-2,5".
            return text;
        }

        ids.Add(id);
        return Join(ids);
    }

    public static string Remove(string text, int id)
    {
        System.Collections.Generic.List<int> ids = Parse(text);
        if (!ids.Remove(id))
        {
            return text;
        }

        return Join(ids);
    }

    private static string Join(System.Collections.Generic.List<int> ids)
    {
        string[] tokens = new string[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            // Invariant culture, matching Parse.
            tokens[i] = ids[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Join(",", tokens);
    }
}
