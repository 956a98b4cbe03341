using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Fx;

/// Silences Valheim's own status-effect visuals (their sounds stay) on characters that
/// just received one of our elements, and replaces the look of fire, poison, spirit and
/// frost with our own, scaled to the strength of the damage.
[HarmonyPatch]
internal static class VanillaFxSuppressor
{
    // The look last shown per character and element; a repeat within ResendSeconds waits
    // for the next status refresh.
    private sealed class Shown { public float At; public int Level; public bool Pending; public float Until; public int PendingLevel; }
    /// <summary>
    /// Keyed by StrengthKey. Entries older than 30 seconds are removed by Prune, and a new status
    /// of the same element removes its entry in the Setup prefix.
    /// </summary>
    private static readonly Dictionary<long, Shown> Strengths = new();

    // (target, element) -> time.
    private const float MarkWindow = 0.75f;
    private const float ResendSeconds = 1f;
    private const string AssassinVenom = "SE_AssassinPoison";
    /// <summary>
    /// Per character, the last Mark time of each element. A character stays here until Prune finds
    /// all its times older than five seconds, or finds the character destroyed.
    /// </summary>
    private static readonly Dictionary<Character, float[]> Marks = new();
    /// <summary>
    /// Both caches are keyed by the original list and never emptied, so each distinct list is
    /// filtered only once.
    /// </summary>
    private static readonly Dictionary<EffectList, EffectList> SoundOnly = new();
    private static readonly Dictionary<EffectList, EffectList> ShowOnly = new();
    private static float _nextPrune;

    public static int Marked { get; private set; }
    public static int Silenced { get; private set; }
    public static int Replaced { get; private set; }

    // Elements whose vanilla look is always replaced by ours.
    private static bool AlwaysReplaced(Element element) =>
        element == Element.Fire || element == Element.Poison
        || element == Element.Spirit || element == Element.Frost;

    /// <summary>
    /// Every element without a status of its own falls back to lightning.
    /// </summary>
    public static int StatusHash(Element element) => element switch
    {
        Element.Fire      => SEMan.s_statusEffectBurning,
        Element.Spirit    => SEMan.s_statusEffectSpirit,
        Element.Poison    => SEMan.s_statusEffectPoison,
        Element.Frost     => SEMan.s_statusEffectFrost,
        _                 => SEMan.s_statusEffectLightning,
    };

    /// Called when a monster just received one of our elements. From then on, exactly
    /// that element's vanilla visual is muted on the target for a short window.
    public static void Mark(Character target, Element element)
    {
        if (target == null || !Fx.Enabled) return;
        if (!Marks.TryGetValue(target, out var times))
        {
            times = new float[5];
            Marks[target] = times;
        }
        times[(int)element] = Time.time;
        Marked++;
        Prune();
    }

    private static bool IsMarked(Character target, Element element)
    {
        return target != null && Marks.TryGetValue(target, out var times)
            && Time.time - times[(int)element] < MarkWindow;
    }

    private static void Prune()
    {
        // Runs at most once every ten seconds, however often Mark and Strengthen call it.
        if (Time.time < _nextPrune) return;
        _nextPrune = Time.time + 10f;
        List<Character> stale = null;
        foreach (var kvp in Marks)
        {
            float newest = 0f;
            foreach (var t in kvp.Value) newest = Mathf.Max(newest, t);
            // Unity's equality reports a destroyed character as null, so those entries go too. A
            // character is kept while any of its elements was marked in the last five seconds.
            if (kvp.Key == null || Time.time - newest > 5f) (stale ??= new()).Add(kvp.Key);
        }
        if (stale != null) foreach (var c in stale) Marks.Remove(c);

        // Strength stamps for creatures that died or left (old entries are already
        // rejected by the freshness test in Strengthen).
        List<long> gone = null;
        foreach (var kvp in Strengths)
            if (Time.time - kvp.Value.At > 30f) (gone ??= new()).Add(kvp.Key);
        if (gone != null) foreach (var key in gone) Strengths.Remove(key);
    }

    /// <summary>
    /// Eight slots per instance ID keep each character and element pair distinct while element
    /// values stay below 8. For example, ID 100 with element 2 gives 802.
    /// </summary>
    private static long StrengthKey(Character character, Element element) =>
        character.GetInstanceID() * 8L + (int)element;

    private static void Strengthen(Character character, Element element, float seconds, int level)
    {
        try
        {
            if (character == null || !Fx.Enabled) return;
            var key = StrengthKey(character, element);
            // A stronger level always shows at once; an equal or weaker one within a second of the
            // last is held. Level 2 shown at t=10, then level 2 again at t=10.4 for 4 s: held
            // until 14.4, shown at the first refresh from t=11.
            if (Strengths.TryGetValue(key, out var shown) && level <= shown.Level
                && Time.time - shown.At < 1f)
            {
                // Shown moments ago at least as strong: hold this one for the next
                // status refresh.
                shown.Pending = true;
                shown.Until = Time.time + seconds;
                shown.PendingLevel = level;
                return;
            }
            // A fresh stamp carries no pending look, so showing now drops any earlier hold.
            Strengths[key] = new Shown { At = Time.time, Level = level };
            StatusVisuals.Apply(character, element, seconds, level, localOnly: true);
            Prune();
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("[ClassFx] could not scale a status visual: " + e.Message); }
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
    [HarmonyPostfix]
    private static void SE_Burning_AddFireDamage_Postfix(SE_Burning __instance, bool __result,
        float ___m_fireDamagePerHit, Character ___m_character)
    {
        // A false result means the game did not add the damage, so the look is not rescaled.
        if (!__result || __instance == null) return;
        // The interval is floored at 0.1 s so a zero interval cannot divide by zero. For example,
        // 6 per hit every 0.5 s gives 12 dps.
        float dps = ___m_fireDamagePerHit / Mathf.Max(0.1f, __instance.m_damageInterval);
        Strengthen(___m_character, Element.Fire, __instance.m_ttl, BodyStatusFx.BurnLevel(___m_character, dps));
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage))]
    [HarmonyPostfix]
    private static void SE_Burning_AddSpiritDamage_Postfix(SE_Burning __instance, bool __result,
        float ___m_spiritDamagePerHit, Character ___m_character)
    {
        if (!__result || __instance == null) return;
        float dps = ___m_spiritDamagePerHit / Mathf.Max(0.1f, __instance.m_damageInterval);
        Strengthen(___m_character, Element.Spirit, __instance.m_ttl, BodyStatusFx.SpiritLevel(___m_character, dps));
    }

    [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
    [HarmonyPostfix]
    private static void SE_Poison_AddDamage_Postfix(SE_Poison __instance, float ___m_damagePerHit,
        Character ___m_character)
    {
        if (__instance == null || ___m_character == null) return;
        // Assassin venom is left alone here.
        var sem = ___m_character.GetSEMan();
        // While the venom status is on the character, its poison look is not rescaled.
        if (sem != null && sem.HaveStatusEffect(AssassinVenomHash)) return;
        float dps = ___m_damagePerHit / Mathf.Max(0.1f, __instance.m_damageInterval);
        // Poison uses the time still left, not the full lifetime.
        Strengthen(___m_character, Element.Poison, __instance.GetRemaningTime(), BodyStatusFx.PoisonLevel(___m_character, dps));
    }

    [HarmonyPatch(typeof(SE_Frost), nameof(SE_Frost.AddDamage))]
    [HarmonyPostfix]
    private static void SE_Frost_AddDamage_Postfix(SE_Frost __instance, Character ___m_character)
    {
        try
        {
            if (__instance != null && __instance.GetRemaningTime() > 0f)
                Strengthen(___m_character, Element.Frost, __instance.GetRemaningTime(), 0);
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("[ClassFx] could not extend frost visual: " + e.Message); }
    }

    // A held-back look is shown at the first status refresh once the resend window
    // has passed.
    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
    [HarmonyPostfix]
    private static void StatusEffect_UpdateStatusEffect_Postfix(StatusEffect __instance, Character ___m_character)
    {
        try
        {
            if (___m_character == null
                || !(__instance is SE_Burning || __instance is SE_Poison || __instance is SE_Frost)) return;
            var element = ElementOf(__instance);
            if (element == null || !Strengths.TryGetValue(StrengthKey(___m_character, element.Value), out var shown)
                || !shown.Pending || Time.time - shown.At < ResendSeconds) return;
            shown.Pending = false;
            // The held look never outlives its own requested end or the status itself.
            float left = Mathf.Min(shown.Until - Time.time, __instance.GetRemaningTime());
            if (left > 0f) Strengthen(___m_character, element.Value, left, shown.PendingLevel);
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("[ClassFx] could not refresh status visual: " + e.Message); }
    }

    private static Element? ElementOf(StatusEffect effect)
    {
        int hash = effect.NameHash();
        if (hash == SEMan.s_statusEffectBurning) return Element.Fire;
        if (hash == SEMan.s_statusEffectSpirit) return Element.Spirit;
        if (hash == SEMan.s_statusEffectPoison) return Element.Poison;
        if (hash == SEMan.s_statusEffectFrost) return Element.Frost;
        if (hash == SEMan.s_statusEffectLightning) return Element.Lightning;
        return null;
    }

    /// <summary>
    /// A prefix, so the lists are swapped before the original Setup runs.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
    [HarmonyPrefix]
    private static void StatusEffect_Setup_Prefix(StatusEffect __instance, Character character)
    {
        try
        {
            if (__instance == null || character == null) return;
            var element = ElementOf(__instance);
            if (element == null) return;
            // A new status starts without the previous look's stamp.
            Strengths.Remove(StrengthKey(character, element.Value));
            bool forMark = IsMarked(character, element.Value);
            // Marked characters lose the vanilla look; always-replaced elements get ours
            // instead.
            bool always = !forMark && Fx.Enabled && AlwaysReplaced(element.Value);
            if (!forMark && !always) return;
            // Only this instance's references are replaced; the original list objects are never
            // modified.
            __instance.m_startEffects = SoundsOf(__instance.m_startEffects);
            if (__instance is SE_Burning burn) burn.m_tickEffect = SoundsOf(burn.m_tickEffect);
            if (__instance is SE_Poison poison) poison.m_tickEffect = SoundsOf(poison.m_tickEffect);
            Silenced++;
            if (always)
            {
                // Our own look at level 1 for the status's lifetime.
                StatusVisuals.Apply(character, element.Value, __instance.m_ttl, level: 1, localOnly: true);
                Replaced++;
            }
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("[ClassFx] could not filter a status visual: " + e.Message); }
    }

    /// A copy of an effect list that keeps exactly the entries that are pure sounds.
    internal static EffectList SoundsOf(EffectList list)
    {
        // A null list or null array gives a fresh empty list on each call, and nothing is cached
        // for it.
        if (list == null || list.m_effectPrefabs == null) return new EffectList();
        if (SoundOnly.TryGetValue(list, out var cached)) return cached;
        var sounds = new List<EffectList.EffectData>();
        foreach (var e in list.m_effectPrefabs)
        {
            if (e == null || e.m_prefab == null) continue;
            var pf = e.m_prefab;
            // Components are searched in inactive children as well.
            bool hasSound = pf.GetComponentInChildren<ZSFX>(true) != null;
            bool hasLook = pf.GetComponentInChildren<ParticleSystem>(true) != null
                        || pf.GetComponentInChildren<Light>(true) != null
                        || pf.GetComponentInChildren<Renderer>(true) != null;
            // A sound with nothing to see. An entry with both, or with a look and
            // nothing else, is dropped.
            if (hasSound && !hasLook) sounds.Add(e);
        }
        cached = new EffectList { m_effectPrefabs = sounds.ToArray() };
        SoundOnly[list] = cached;
        return cached;
    }

    /// A copy of an effect list keeping exactly the look (sound-only entries removed).
    internal static EffectList VisualsOf(EffectList list)
    {
        if (list == null || list.m_effectPrefabs == null) return new EffectList();
        if (ShowOnly.TryGetValue(list, out var cached)) return cached;
        var shown = SoundsOf(list);
        var look = new List<EffectList.EffectData>();
        foreach (var e in list.m_effectPrefabs)
            if (e != null && e.m_prefab != null && System.Array.IndexOf(shown.m_effectPrefabs, e) < 0)
                look.Add(e);
        cached = new EffectList { m_effectPrefabs = look.ToArray() };
        ShowOnly[list] = cached;
        return cached;
    }

    public static string DebugState() =>
        $"marked={Marked} silenced={Silenced} replaced={Replaced} tracked={Marks.Count} lists={SoundOnly.Count}";

    /// <summary>
    /// Computed once from the status name, for comparison with the hashes SEMan holds.
    /// </summary>
    private static readonly int AssassinVenomHash = AssassinVenom.GetStableHashCode();
}
