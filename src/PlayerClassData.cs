using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One character's class state: active classes, level and XP per class, star ranks and star cycles.
/// JsonUtility does not write dictionaries, so PrepareForSerialization copies them into the parallel
/// lists below and RestoreFromSerialization builds them back.
/// </summary>
[Serializable]
public class PlayerClassData
{
    /// <summary>Any class at this level unlocks the further class slots.</summary>
    private const int DualClassLevel = 50;

    public List<string> activeClasses = new List<string>();

    [NonSerialized] public Dictionary<string, int> classLevels = new Dictionary<string, int>();
    [NonSerialized] public Dictionary<string, float> classXP = new Dictionary<string, float>();
    // "Class|key" → rank; the key is a star group id ("Wizard|10") or a legacy perk key.
    [NonSerialized] public Dictionary<string, int> starRanks = new Dictionary<string, int>();
    // Completed 1-50 cycles past the max level, and the XP gathered toward the next one.
    [NonSerialized] public Dictionary<string, int> starCycles = new Dictionary<string, int>();
    [NonSerialized] public Dictionary<string, float> cycleXP = new Dictionary<string, float>();

    public List<string> _levelKeys = new List<string>();
    public List<int> _levelValues = new List<int>();
    public List<string> _xpKeys = new List<string>();
    public List<float> _xpValues = new List<float>();
    public List<string> _starKeys = new List<string>();
    public List<int> _starRanks = new List<int>();
    public List<string> _cycleKeys = new List<string>();
    public List<int> _cycleCounts = new List<int>();
    public List<float> _cycleXP = new List<float>();

    /// <summary>The stored form of a class name; an unknown name is kept as given.</summary>
    private static string Key(string className)
    {
        return PlayerClassHelper.Canonical(className) ?? className ?? string.Empty;
    }

    public bool IsClassActive(string className)
    {
        string key = Key(className);
        return activeClasses.Any(name => Key(name) == key);
    }

    public bool IsClassActive(PlayerClass playerClass)
    {
        return IsClassActive(PlayerClassHelper.GetInternalName(playerClass));
    }

    /// <summary>The stored level, or the level the class's XP gives when none is stored (1 at 0 XP).</summary>
    public int GetClassLevel(string className)
    {
        if (classLevels.TryGetValue(Key(className), out int level))
            return level;
        return XPCurveHelper.GetLevelFromXP(GetClassXP(className));
    }

    public int GetClassLevel(PlayerClass playerClass)
    {
        return GetClassLevel(PlayerClassHelper.GetInternalName(playerClass));
    }

    public float GetClassXP(string className)
    {
        return classXP.TryGetValue(Key(className), out float xp) ? xp : 0f;
    }

    /// <summary>
    /// Adds XP and raises the level along the XP curve up to the max level. XP past the max level's
    /// total fills star cycles: each further full bar (the max level's total) completes one cycle.
    /// </summary>
    public void AddClassXP(string className, float amount)
    {
        if (!(amount > 0f) || float.IsInfinity(amount))
            return;
        string key = Key(className);
        float before = GetClassXP(key);
        float after = before + amount;
        classXP[key] = after;

        int maxLevel = XPConfigManager.GetMaxLevel();
        int level = Math.Min(maxLevel, Math.Max(GetClassLevel(key), XPCurveHelper.GetLevelFromXP(after)));
        classLevels[key] = level;

        float bar = XPCurveHelper.GetTotalXPForLevel(maxLevel);
        float past = after - Math.Max(before, bar);
        if (level < maxLevel || !(bar > 0f) || !(past > 0f))
            return;
        cycleXP.TryGetValue(key, out float gathered);
        gathered += past;
        int cycles = GetStarCycles(key);
        while (gathered >= bar)
        {
            gathered -= bar;
            cycles++;
            starCycles[key] = cycles;
            ClassStarManager.OnCycleCompleted(key, cycles);
        }
        cycleXP[key] = gathered;
    }

    /// <summary>True once any class has reached level 50.</summary>
    public bool CanSelectSecondClass()
    {
        return classLevels.Values.Any(level => level >= DualClassLevel);
    }

    /// <summary>The configured number of active classes, held to 1..10.</summary>
    public int GetMaxActiveClasses()
    {
        return Math.Max(1, Math.Min(10, ClassObeliskMod.MaxActiveClasses?.Value ?? 2));
    }

    /// <summary>Any XP, any level past 1, or any star cycle.</summary>
    public bool HasAnyProgress()
    {
        return classXP.Values.Any(xp => xp > 0f)
            || classLevels.Values.Any(level => level > 1)
            || starCycles.Values.Any(cycles => cycles > 0);
    }

    public int GetStarRank(string className, string key)
    {
        return starRanks.TryGetValue(Key(className) + "|" + key, out int rank) ? rank : 0;
    }

    public void SetStarRank(string className, string key, int rank)
    {
        starRanks[Key(className) + "|" + key] = rank;
    }

    public int GetStarCycles(string className)
    {
        return starCycles.TryGetValue(Key(className), out int cycles) ? cycles : 0;
    }

    public void SetStarCycles(string className, int cycles)
    {
        starCycles[Key(className)] = cycles;
    }

    /// <summary>
    /// Drops entries whose class name is no known class and renames known classes written in another
    /// form (e.g. "SwordMaster") to the internal name, merging with an entry already there.
    /// Returns the number of entries dropped or renamed.
    /// </summary>
    public int PruneUnknownClassNames()
    {
        int changed = 0;
        var active = new List<string>();
        foreach (string name in activeClasses)
        {
            string canonical = PlayerClassHelper.Canonical(name);
            if (canonical != name)
                changed++;
            if (canonical != null && !active.Contains(canonical))
                active.Add(canonical);
        }
        activeClasses = active;

        classLevels = Prune(classLevels, Math.Max, ref changed);
        classXP = Prune(classXP, Math.Max, ref changed);
        starCycles = Prune(starCycles, Math.Max, ref changed);
        cycleXP = Prune(cycleXP, Math.Max, ref changed);

        var ranks = new Dictionary<string, int>();
        foreach (var entry in starRanks)
        {
            int bar = entry.Key.IndexOf('|');
            string canonical = bar > 0 ? PlayerClassHelper.Canonical(entry.Key.Substring(0, bar)) : null;
            if (canonical == null) { changed++; continue; }
            string key = canonical + entry.Key.Substring(bar);
            if (key != entry.Key)
                changed++;
            ranks[key] = ranks.TryGetValue(key, out int held) ? Math.Max(held, entry.Value) : entry.Value;
        }
        starRanks = ranks;
        return changed;
    }

    private static Dictionary<string, T> Prune<T>(Dictionary<string, T> source, Func<T, T, T> merge, ref int changed)
    {
        var result = new Dictionary<string, T>();
        foreach (var entry in source)
        {
            string canonical = PlayerClassHelper.Canonical(entry.Key);
            if (canonical != entry.Key)
                changed++;
            if (canonical == null)
                continue;
            result[canonical] = result.TryGetValue(canonical, out T held) ? merge(held, entry.Value) : entry.Value;
        }
        return result;
    }

    /// <summary>Copies the dictionaries into the serialized lists; run before JsonUtility.ToJson.</summary>
    public void PrepareForSerialization()
    {
        Flatten(classLevels, _levelKeys = new List<string>(), _levelValues = new List<int>());
        Flatten(classXP, _xpKeys = new List<string>(), _xpValues = new List<float>());
        Flatten(starRanks, _starKeys = new List<string>(), _starRanks = new List<int>());
        // Every class with cycles or XP toward its next cycle, so a first cycle's XP is kept too.
        _cycleKeys = starCycles.Keys.Union(cycleXP.Keys).ToList();
        _cycleCounts = _cycleKeys.Select(key => starCycles.TryGetValue(key, out int cycles) ? cycles : 0).ToList();
        _cycleXP = _cycleKeys.Select(key => cycleXP.TryGetValue(key, out float xp) ? xp : 0f).ToList();
    }

    /// <summary>Builds the dictionaries back from the serialized lists; run after JsonUtility.FromJson.</summary>
    public void RestoreFromSerialization()
    {
        activeClasses = activeClasses ?? new List<string>();
        classLevels = Rebuild(_levelKeys, _levelValues);
        classXP = Rebuild(_xpKeys, _xpValues);
        starRanks = Rebuild(_starKeys, _starRanks);
        starCycles = Rebuild(_cycleKeys, _cycleCounts);
        cycleXP = Rebuild(_cycleKeys, _cycleXP);
    }

    private static void Flatten<T>(Dictionary<string, T> source, List<string> keys, List<T> values)
    {
        foreach (var entry in source)
        {
            keys.Add(entry.Key);
            values.Add(entry.Value);
        }
    }

    private static Dictionary<string, T> Rebuild<T>(List<string> keys, List<T> values)
    {
        var result = new Dictionary<string, T>();
        if (keys == null || values == null)
            return result;
        for (int i = 0; i < keys.Count && i < values.Count; i++)
        {
            if (keys[i] != null)
                result[keys[i]] = values[i];
        }
        return result;
    }
}
