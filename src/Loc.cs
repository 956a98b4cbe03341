/*
 * Translates the mod's English strings into Russian when the game's selected language, or
 * ForceLanguage, is Russian, using LocRu.Table and a per-language cache. T tries an exact match
 * first. It then tries a shape with numbers replaced by {n} placeholders, and finally translates
 * multi-line text line by line. Untranslated strings that contain a Latin word are recorded in
 * Misses. A Harmony postfix routes the game's localized strings through T, and Audit forces
 * Russian to list class and perk texts that have no entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

// The whole mod is written in English. Instead of touching a single label,
// this translates every string as the game requests it. Phrases with numbers
// in them ("Taken: 23 hits") are handled by translating the shape and
// reinserting the numbers.
public static class Loc
{
    /// <summary>
    /// When Cache reaches this size it is emptied in one go, which bounds memory at the cost of
    /// translating entries again.
    /// </summary>
    private const int CacheLimit = 4096;

    /// <summary>
    /// Latinize maps each character here to the character at the same index in Latin, so both
    /// strings must keep equal length and alignment.
    /// </summary>
    private const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюяАБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";
    private const string Latin = "abvgdeezziiklmnoprstufhccss'y'euaABVGDEEZZIIKLMNOPRSTUFHCCSS'Y'EUA";

    /// <summary>
    /// Group 1 captures digit runs with . or , separators, so 1,234.5 is one value. Existing {n}
    /// placeholders match without group 1 and are left as they are.
    /// </summary>
    private static readonly Regex Numbers = new Regex("\\{\\d+\\}|(\\d+(?:[.,]\\d+)*)", RegexOptions.Compiled);
    private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();

    /// <summary>
    /// _cachedLanguage and _russian hold the last language seen. _gameLanguage holds the game's
    /// language, read at most once per frame, and -1 in _languageFrame means it has not been read
    /// yet.
    /// </summary>
    private static string _cachedLanguage;
    private static bool _russian;
    private static string _gameLanguage;
    private static int _languageFrame = -1;

    /// <summary>
    /// When non-null, this overrides the game's language; Audit sets it temporarily.
    /// </summary>
    public static string ForceLanguage;

    /// <summary>
    /// Holds shapes of strings that found no translation, capped near 2000 by Translate, and is not
    /// cleared when the language changes.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Misses = new System.Collections.Generic.HashSet<string>();

    public static bool IsRussian
    {
        get
        {
            string language = ForceLanguage;
            if (language == null)
            {
                int frame = UnityEngine.Time.frameCount;
                // The selected language is read once per Unity frame, and English is assumed while
                // no Localization instance exists.
                if (_languageFrame != frame)
                {
                    Localization localization = Localization.instance;
                    _gameLanguage = localization != null ? localization.GetSelectedLanguage() : "English";
                    _languageFrame = frame;
                }
                language = _gameLanguage;
            }

            // A language change empties Cache, because cached values belong to the previous
            // language.
            if (language != _cachedLanguage)
            {
                _cachedLanguage = language;
                _russian = language == "Russian";
                Cache.Clear();
            }
            return _russian;
        }
    }

    /// <summary>
    /// Returns null, empty or non-Russian input unchanged. Otherwise it returns the cached or
    /// computed translation, which is the input itself when nothing matched, so misses are cached
    /// too.
    /// </summary>
    public static string T(string english)
    {
        if (string.IsNullOrEmpty(english) || !IsRussian)
            return english;

        string cached;
        if (Cache.TryGetValue(english, out cached))
            return cached;

        string translated = Translate(english);
        // Clearing the whole cache instead of evicting one entry keeps Count at or below
        // CacheLimit.
        if (Cache.Count >= CacheLimit)
            Cache.Clear();
        Cache[english] = translated;
        return translated;
    }

    public static string F(string englishTemplate, params object[] args)
    {
        // A Russian template whose placeholders don't fit args throws FormatException, and the
        // English template is then used; that call can still throw.
        string template = IsRussian ? (Lookup(englishTemplate) ?? englishTemplate) : englishTemplate;
        try
        {
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            return string.Format(englishTemplate, args);
        }
    }

    public static string Unit(string unit)
    {
        if (!IsRussian)
            return unit;

        // Only s and m have Russian forms, which come back with a leading space.
        switch (unit)
        {
            case "s":
                return " с";
            case "m":
                return " м";
            default:
                return unit;
        }
    }

    public static string Latinize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        char[] chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Characters not found in Cyrillic, such as digits and Latin letters, pass through
            // unchanged.
            int index = Cyrillic.IndexOf(chars[i]);
            if (index >= 0)
                chars[i] = Latin[index];
        }
        return new string(chars);
    }

    private static string Lookup(string english)
    {
        string russian;
        if (!LocRu.Table.TryGetValue(english, out russian))
            return null;
        return russian;
    }

    private static string Translate(string english)
    {
        string direct = Lookup(english);
        if (direct != null)
            return direct;

        List<string> found = new List<string>();
        // For example, Taken: 23 hits becomes the shape Taken: {0} hits with found holding 23.
        string shape = Numbers.Replace(english, m =>
        {
            if (!m.Groups[1].Success)
                return m.Value;
            found.Add(m.Value);
            return "{" + (found.Count - 1).ToString() + "}";
        });

        if (found.Count > 0)
        {
            // Fill puts the original numbers back by index, so the Russian shape may place them in
            // a different order.
            string shaped = Lookup(shape);
            if (shaped != null)
                return Fill(shaped, found);
        }

        // Each non-empty line goes through T, which also caches it, and the joined text is
        // returned only if some line changed.
        if (english.IndexOf('\n') >= 0)
        {
            string[] lines = english.Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                    continue;
                string translated = T(lines[i]);
                changed |= translated != lines[i];
                lines[i] = translated;
            }
            if (changed)
                return string.Join("\n", lines);
        }

        // The numbered shape is stored, so texts that differ only in their numbers count as one
        // miss.
        if (HasLatinWord(english) && Misses.Count < 2000)
            Misses.Add(shape);

        return english;
    }

    /// <summary>
    /// Copies shape and replaces each {n} whose n parses and indexes values; for example, {0} of
    /// {1} with 3 and 5 gives 3 of 5. Other braces, such as {x}, or {9} when there are only two
    /// values, are copied literally.
    /// </summary>
    private static string Fill(string shape, List<string> values)
    {
        StringBuilder builder = new StringBuilder(shape.Length + 16);
        for (int i = 0; i < shape.Length; i++)
        {
            char c = shape[i];
            if (c == '{')
            {
                int close = shape.IndexOf('}', i);
                int index;
                if (close > i && int.TryParse(shape.Substring(i + 1, close - i - 1), out index) && index >= 0 && index < values.Count)
                {
                    builder.Append(values[index]);
                    i = close;
                    continue;
                }
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns true at the first run of three ASCII letters outside &lt;...&gt; markup. For
    /// example, &lt;b&gt;OK&lt;/b&gt; gives false because the run reaches only 2, while Hit gives
    /// true.
    /// </summary>
    private static bool HasLatinWord(string text)
    {
        int run = 0;
        bool inTag = false;
        foreach (char c in text)
        {
            if (c == '<')
            {
                inTag = true;
            }
            else if (c == '>')
            {
                inTag = false;
                run = 0;
            }
            else if (!inTag)
            {
                run = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ? run + 1 : 0;
                if (run >= 3)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Audit uses only the lists; the labels are unused there.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, List<PerkInfo>>> PerkLists()
    {
        yield return new KeyValuePair<string, List<PerkInfo>>("Sword Master", SwordMasterPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Archer", ArcherPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Crusher", CrusherPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Assassin", AssassinPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Executioner", ExecutionerPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Brawler", ValheimClassObelisk.BrawlerPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Bulwark", ValheimClassObelisk.BulwarkPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Lancer", ValheimClassObelisk.LancerPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Warlock", ValheimClassObelisk.WarlockPerkManager.Perks);
        yield return new KeyValuePair<string, List<PerkInfo>>("Wizard", ValheimClassObelisk.WizardPerkManager.Perks);
    }

    /// <summary>
    /// Under forced Russian, class and perk names are flagged when T leaves them unchanged.
    /// Descriptions are flagged only when they also contain a Latin word. The runtime Misses are
    /// appended, and entries are joined by ||.
    /// </summary>
    public static string Audit()
    {
        string previous = ForceLanguage;
        ForceLanguage = "Russian";
        try
        {
            List<string> missing = new List<string>();

            foreach (string className in ClassObeliskInteract.ClassNames)
            {
                if (T(className) == className)
                    missing.Add("class: " + className);
            }

            foreach (KeyValuePair<string, List<PerkInfo>> list in PerkLists())
            {
                ValheimClassObelisk.PerkText.Refresh(list.Value);
                foreach (PerkInfo perk in list.Value)
                {
                    if (T(perk.Name) == perk.Name)
                        missing.Add("name: " + perk.Name);
                    if (T(perk.Description) == perk.Description && HasLatinWord(perk.Description))
                        missing.Add("desc: " + perk.Description);
                }
            }

            List<string> misses = new List<string>(Misses);
            return "missing " + missing.Count + ": " + string.Join(" || ", missing.ToArray())
                + " ### runtime misses " + misses.Count + ": " + string.Join(" || ", misses.ToArray());
        }
        finally
        {
            // Clearing these makes the next IsRussian reread the game language and empty the cache
            // filled under the forced language.
            ForceLanguage = previous;
            _cachedLanguage = null;
            _languageFrame = -1;
        }
    }
}

/// <summary>
/// Passes the result of Localization.Localize(string) through Loc.T after the game's own lookup.
/// </summary>
[HarmonyPatch(typeof(Localization), "Localize", new[] { typeof(string) })]
internal static class LocLocalizePatch
{
    [HarmonyPostfix]
    private static void Postfix(ref string __result)
    {
        __result = Loc.T(__result);
    }
}
