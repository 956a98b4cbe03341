/*
 * Tracks a chill-and-freeze status on non-player characters and feeds it into damage, movement, AI
 * and head animation. Frost hits bank half stacks, and a second frost hit in time is treated as a
 * blunt hit. A blunt hit works out the new stack count and whether to freeze, sends it through
 * FxNet, and applies it locally through ApplyStack when Send returns false. State lives in four
 * dictionaries keyed by Character, and `_frozenCount` counts frozen entries so the Harmony patches
 * can exit early while nothing is frozen. IceVariant holds per-target ice shader parameters chosen
 * from a fixed table.
 */
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
  /// <summary>
  /// One set of ice look parameters; the two ApplyTo overloads push a subset of these fields into
  /// shader properties.
  /// </summary>
  internal struct IceVariant
  {
    public float Seed;
    public float PatchScale;
    public float LumpScale;
    public float Spike;
    public float Facet;
    public float FrozenCover;
    public Color Ice;
    public Color Deep;
    public float Pieces;
    public float Jag;
    public float Crack;
    public float Tone;
    public int Clusters;
    public int Icicles;
    public float CrystalLength;
    public float CrystalTilt;

    public static IceVariant Pick(Character target)
    {
      // A null target falls back to ZDOID.None, so it takes the random branch below.
      var zdo = target != null ? target.GetZDOID() : ZDOID.None;
      // A target with an id always maps to the same entry, so its ice looks the same on every
      // call; the hash is cast to uint before the modulo so a negative hash cannot give a negative
      // index (hash -3 becomes 4294967293, and 4294967293 % 5 = 3). Without an id a new random
      // entry is drawn on each call.
      var index = zdo.IsNone()
        ? UnityEngine.Random.Range(0, All.Length)
        : (int)((uint)zdo.GetHashCode() % (uint)All.Length);
      return All[index];
    }

    public void ApplyTo(FxOutline shell)
    {
      // The shell overload also sets `_Spike` and a fixed `_Push` of 0.012, which the Material
      // overload leaves untouched.
      shell.SetFloat("_Seed", Seed);
      shell.SetFloat("_NoiseScale", PatchScale);
      shell.SetFloat("_LumpScale", LumpScale);
      shell.SetFloat("_Spike", Spike);
      shell.SetFloat("_Facet", Facet);
      shell.SetFloat("_Push", 0.012f);
      shell.SetFloat("_CrystalScale", Pieces);
      shell.SetFloat("_Jag", Jag);
      shell.SetFloat("_Crack", Crack);
      shell.SetFloat("_CellTone", Tone);
      shell.SetColor("_ColorIce", Ice);
      shell.SetColor("_ColorDeep", Deep);
    }

    public void ApplyTo(Material material)
    {
      material.SetFloat("_Seed", Seed);
      material.SetFloat("_NoiseScale", PatchScale);
      material.SetFloat("_LumpScale", LumpScale);
      material.SetFloat("_Facet", Facet);
      material.SetFloat("_CrystalScale", Pieces);
      material.SetFloat("_Jag", Jag);
      material.SetFloat("_Crack", Crack);
      material.SetFloat("_CellTone", Tone);
      material.SetColor("_ColorIce", Ice);
      material.SetColor("_ColorDeep", Deep);
    }

    /// <summary>
    /// Pick indexes this table modulo its length, so adding or removing an entry changes which
    /// variant every existing character gets.
    /// </summary>
    private static readonly IceVariant[] All = new IceVariant[]
    {
      new IceVariant { Seed = 0.0f, PatchScale = 9f, LumpScale = 8f, Spike = 0.070f, Facet = 0.80f,
        FrozenCover = 1.05f,
        Ice = new Color(0.55f, 0.78f, 0.98f, 0.72f), Deep = new Color(0.22f, 0.48f, 0.90f),
        Pieces = 11f, Jag = 0.16f, Crack = 0.045f, Tone = 0.35f, Clusters = 12, Icicles = 5,
        CrystalLength = 0.20f, CrystalTilt = 22f },
      new IceVariant { Seed = 1.7f, PatchScale = 6f, LumpScale = 6f, Spike = 0.090f, Facet = 0.90f,
        FrozenCover = 0.92f,
        Ice = new Color(0.62f, 0.82f, 1.00f, 0.68f), Deep = new Color(0.36f, 0.60f, 0.95f),
        Pieces = 8f, Jag = 0.22f, Crack = 0.060f, Tone = 0.25f, Clusters = 8, Icicles = 8,
        CrystalLength = 0.27f, CrystalTilt = 15f },
      new IceVariant { Seed = 3.3f, PatchScale = 12f, LumpScale = 11f, Spike = 0.055f, Facet = 0.70f,
        FrozenCover = 1.00f,
        Ice = new Color(0.42f, 0.66f, 0.95f, 0.75f), Deep = new Color(0.12f, 0.32f, 0.78f),
        Pieces = 15f, Jag = 0.12f, Crack = 0.035f, Tone = 0.50f, Clusters = 15, Icicles = 4,
        CrystalLength = 0.15f, CrystalTilt = 28f },
      new IceVariant { Seed = 5.1f, PatchScale = 8f, LumpScale = 7f, Spike = 0.080f, Facet = 0.95f,
        FrozenCover = 0.88f,
        Ice = new Color(0.50f, 0.86f, 0.92f, 0.72f), Deep = new Color(0.16f, 0.52f, 0.68f),
        Pieces = 10f, Jag = 0.18f, Crack = 0.050f, Tone = 0.40f, Clusters = 11, Icicles = 6,
        CrystalLength = 0.22f, CrystalTilt = 38f },
      new IceVariant { Seed = 7.9f, PatchScale = 10f, LumpScale = 9f, Spike = 0.065f, Facet = 0.85f,
        FrozenCover = 0.96f,
        Ice = new Color(0.68f, 0.76f, 0.86f, 0.76f), Deep = new Color(0.30f, 0.40f, 0.60f),
        Pieces = 12f, Jag = 0.26f, Crack = 0.040f, Tone = 0.30f, Clusters = 10, Icicles = 7,
        CrystalLength = 0.18f, CrystalTilt = 25f }
    };
  }

  /// <summary>
  /// Crushing hits stack chill on a character and slow it; at full stacks it freezes.
  /// A crushing hit on a frozen character shatters the ice and pays bonus damage.
  /// While frozen, the AI update and head tracking are skipped.
  /// </summary>
  [HarmonyPatch]
  internal static class ColdSteelFreeze
  {
    /// <summary>
    /// Per-character stack and freeze state. Entries leave through Live (death, melt or timeout),
    /// Prune, ApplyShatter and the OnDestroy postfix.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Character, FrostData> Chilled
      = new System.Collections.Generic.Dictionary<Character, FrostData>();

    private sealed class FrostData
    {
      public int Stacks;
      /// <summary>
      /// Stack expiry time; it is only checked while the character is not frozen.
      /// </summary>
      public float StackUntil;
      public bool Frozen;
      public float FrozenUntil;
      /// <summary>
      /// Bonus and SlowPerStack are stored from the incoming values, so the sender's settings apply
      /// rather than re-read config.
      /// </summary>
      public float Bonus;
      public float SlowPerStack;
      /// <summary>
      /// The frame the freeze began on. The damage prefix ignores hits in that frame, so the hit
      /// that freezes cannot also shatter.
      /// </summary>
      public int FrozenFrame = -1;
    }

    // Slow that remains for a while after the ice melts or shatters.
    private sealed class ColdLinger
    {
      public float Slow;
      public float Until;
    }

    private static readonly System.Collections.Generic.Dictionary<Character, ColdLinger> Lingering
      = new System.Collections.Generic.Dictionary<Character, ColdLinger>();

    // A boss that has been frozen can only be frozen again after the cooldown.
    private static readonly System.Collections.Generic.Dictionary<Character, float> BossFreezeReady
      = new System.Collections.Generic.Dictionary<Character, float>();

    // A frost hit banks a half stack; a second one inside the window lands a full stack.
    private static readonly System.Collections.Generic.Dictionary<Character, float> HalfStack
      = new System.Collections.Generic.Dictionary<Character, float>();

    private const string ShatterSound = "sfx_ice_destroyed";
    /// <summary>
    /// Number of Chilled entries with Frozen set. Every path that ends a freeze decrements it,
    /// clamped at zero, and the patches use it as a fast early-out gate.
    /// </summary>
    private static int _frozenCount;
    private static int _shattered;
    private static float _nextPrune;
    /// <summary>
    /// Equals the frozen level that LookLevel returns at the top of its ladder.
    /// </summary>
    public const int LookLevels = 5;

    public static void OnFrostHit(Character target)
    {
      // Frozen characters ignore frost hits, so no half stack is banked during a freeze.
      if (target == null || target is Player || target.IsDead()) return;
      var live = Live(target);
      if (live != null && live.Frozen) return;
      float until;
      // A second frost hit before the banked half expires spends it and counts as one full blunt
      // hit.
      if (HalfStack.TryGetValue(target, out until) && Time.time < until)
      {
        HalfStack.Remove(target);
        OnBluntHit(target);
        return;
      }
      // The half-stack window reuses the stack timeout.
      HalfStack[target] = Time.time + PerkConfig.COLD_STEEL_STACK_TIMEOUT_v;
      // Expired or destroyed keys are swept only when the map grows past 64, which keeps the
      // common path to a single write.
      if (HalfStack.Count > 64)
      {
        var stale = new System.Collections.Generic.List<Character>();
        foreach (var p in HalfStack)
          if (p.Key == null || Time.time >= p.Value) stale.Add(p.Key);
        foreach (var c in stale) HalfStack.Remove(c);
      }
    }

    public static void OnBluntHit(Character target)
    {
      if (target == null || target is Player || target.IsDead()) return;
      var live = Live(target);
      if (live != null && live.Frozen) return;
      // The floor of 1 means a max-stack setting of zero or less freezes on every hit.
      var maxStacks = Mathf.Max(1, (int)PerkConfig.COLD_STEEL_MAX_STACKS_v);
      // The count is the live stacks plus one. With a max of 4, the fourth hit gives 4 and
      // freezes; if a boss cooldown blocks the freeze, a fifth hit gives 5, which is capped back
      // to 4 in the message.
      var stacks = (live != null ? live.Stacks : 0) + 1;
      var shouldFreeze = stacks >= maxStacks && CanFreeze(target);
      var stackBonus = PerkConfig.COLD_STEEL_SHATTER_BONUS_v;
      var stackSlow = PerkConfig.COLD_STEEL_SLOW_PER_STACK_v;
      var msg = new FxMsg { Id = FxId.ColdSteelStack, Z1 = FxNet.IdOf(target),
        I1 = Mathf.Min(stacks, maxStacks), Flag = shouldFreeze,
        F1 = stackBonus, F2 = stackSlow };
      // The stack is applied locally only when Send returns false.
      if (!FxNet.Send(msg)) ApplyStack(target, Mathf.Min(stacks, maxStacks), shouldFreeze,
        stackBonus, stackSlow);
    }

    private static void Shatter(Character target, Vector3 point)
    {
      var msg = new FxMsg { Id = FxId.Shatter, Z1 = FxNet.IdOf(target), A = point };
      // Same pattern as OnBluntHit: send the shatter, or apply it here when Send returns false.
      if (!FxNet.Send(msg)) ApplyShatter(target, point);
    }

    /// <summary>
    /// The stack count is overwritten, not added to, and each call refreshes the stack timeout.
    /// </summary>
    public static void ApplyStack(Character target, int stacks, bool freeze,
      float bonus, float slowPerStack)
    {
      if (target == null) return;
      // Prune throttles itself to once every 10 seconds, so calling it on every stack is cheap.
      Prune();
      FrostData data;
      if (!Chilled.TryGetValue(target, out data))
      {
        data = new FrostData();
        Chilled[target] = data;
      }
      data.Stacks = stacks;
      data.StackUntil = Time.time + PerkConfig.COLD_STEEL_STACK_TIMEOUT_v;
      data.Bonus = bonus;
      data.SlowPerStack = slowPerStack;

      // CanFreeze is checked again here because a boss cooldown may have started since the sender
      // decided to freeze. An existing freeze is never extended.
      if (freeze && !data.Frozen && CanFreeze(target))
      {
        var duration = FreezeSeconds(target);
        data.Frozen = true;
        data.FrozenUntil = Time.time + duration;
        data.FrozenFrame = Time.frameCount;
        _frozenCount++;
        // The boss cooldown starts when the freeze starts, so the freeze duration counts toward
        // it.
        if (target.IsBoss()) BossFreezeReady[target] = Time.time + PerkConfig.COLD_STEEL_BOSS_FREEZE_COOLDOWN_v;
        CrusherFx.FreezeSolid(target, duration);
      }

      FrostCrust.Ensure(target);
      ChillLook.Ensure(target);
    }

    /// <summary>
    /// Plays the shatter sound, ends any freeze (leaving a lingering slow), drops the chill entry
    /// and clears the crust.
    /// </summary>
    public static void ApplyShatter(Character target, Vector3 point)
    {
      if (target == null) return;
      var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ShatterSound) : null;
      if (prefab != null)
      {
        // The static flag is set only around Instantiate and restored in finally, so other spawns
        // keep its earlier value even if Instantiate throws; the spawned object is destroyed after
        // 5 seconds.
        var prev = ZNetView.m_forceDisableInit;
        try
        {
          ZNetView.m_forceDisableInit = true;
          UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, point,
            Quaternion.identity), 5f);
        }
        finally { ZNetView.m_forceDisableInit = prev; }
      }
      FrostData data;
      if (Chilled.TryGetValue(target, out data))
      {
        // Only a frozen entry adjusts the counter and leaves a lingering slow; a merely chilled
        // target just loses its stacks.
        if (data.Frozen)
        {
          _frozenCount = Mathf.Max(0, _frozenCount - 1);
          Linger(target, data);
        }
        Chilled.Remove(target);
      }
      _shattered++;
      CrusherFx.Shatter(target, point);
      FrostCrust.Clear(target);
    }

    /// <summary>
    /// Returns the entry only while it is still in effect, and expires it lazily as a side effect:
    /// dead targets are dropped, a melted freeze decrements the counter and leaves a linger, and
    /// timed-out stacks are removed. Callers treat null as not chilled.
    /// </summary>
    private static FrostData Live(Character target)
    {
      FrostData data;
      if (target == null || !Chilled.TryGetValue(target, out data)) return null;
      if (target.IsDead())
      {
        if (data.Frozen) _frozenCount = Mathf.Max(0, _frozenCount - 1);
        Chilled.Remove(target);
        return null;
      }
      if (data.Frozen && Time.time >= data.FrozenUntil)
      {
        data.Frozen = false;
        _frozenCount = Mathf.Max(0, _frozenCount - 1);
        Chilled.Remove(target);
        Linger(target, data);
        return null;
      }
      // While frozen, FrozenUntil decides expiry and the stack timeout is ignored.
      if (!data.Frozen && Time.time >= data.StackUntil)
      {
        Chilled.Remove(target);
        return null;
      }
      return data;
    }

    public static bool IsFrozen(Character target)
    {
      // The counter check skips the dictionary lookup in the common case where nothing is frozen.
      if (_frozenCount <= 0 || target == null) return false;
      var data = Live(target);
      return data != null && data.Frozen;
    }

    /// <summary>
    /// Takes the larger of the current chill slow (stacks × per-stack slow) and any lingering slow.
    /// For example, 3 stacks at 0.15 give 0.45; with a linger of 0.6 the result is 0.6.
    /// </summary>
    public static float SlowOf(Character target)
    {
      if (target == null || (Chilled.Count == 0 && Lingering.Count == 0)) return 0f;
      var slow = 0f;
      var data = Live(target);
      // Frozen stops movement entirely elsewhere; this slow is for the chilled window
      if (data != null && !data.Frozen) slow = data.Stacks * data.SlowPerStack;

      ColdLinger linger;
      if (Lingering.TryGetValue(target, out linger))
      {
        // Expired or dead lingers are removed here on read.
        if (Time.time < linger.Until && !target.IsDead()) slow = Mathf.Max(slow, linger.Slow);
        else Lingering.Remove(target);
      }
      // The 0.9 cap keeps at least 10% of normal speed.
      return Mathf.Clamp(slow, 0f, 0.9f);
    }

    private static void Linger(Character target, FrostData data)
    {
      // The slow is frozen at the stack count the character had when the ice ended; a zero result
      // adds no linger.
      var slow = data.Stacks * data.SlowPerStack;
      var seconds = PerkConfig.COLD_STEEL_SLOW_LINGER_v;
      if (target == null || target.IsDead() || slow <= 0f || seconds <= 0f) return;
      Lingering[target] = new ColdLinger { Slow = slow, Until = Time.time + seconds };
      ChillLook.Ensure(target);
    }

    private static bool CanFreeze(Character target)
    {
      float readyAt;
      // Non-bosses, and bosses with no cooldown recorded, can always freeze. An expired cooldown
      // is removed when it is read.
      if (target == null || !target.IsBoss() || !BossFreezeReady.TryGetValue(target, out readyAt)) return true;
      if (Time.time < readyAt) return false;
      BossFreezeReady.Remove(target);
      return true;
    }

    private static float FreezeSeconds(Character target)
    {
      return target != null && target.IsBoss() ? PerkConfig.COLD_STEEL_BOSS_FREEZE_DURATION_v : PerkConfig.COLD_STEEL_FREEZE_DURATION_v;
    }

    private static void Prune()
    {
      // Runs at most once every 10 seconds. Keys are copied into lists because a dictionary cannot
      // be changed while it is enumerated, and `== null` also catches destroyed Unity objects.
      if (Time.time < _nextPrune) return;
      _nextPrune = Time.time + 10f;
      foreach (var c in new System.Collections.Generic.List<Character>(Chilled.Keys))
        if (c == null) { if (Chilled[c].Frozen) _frozenCount = Mathf.Max(0, _frozenCount - 1); Chilled.Remove(c); }
      foreach (var c in new System.Collections.Generic.List<Character>(Lingering.Keys))
        if (c == null || Time.time >= Lingering[c].Until) Lingering.Remove(c);
      foreach (var c in new System.Collections.Generic.List<Character>(BossFreezeReady.Keys))
        if (c == null || Time.time >= BossFreezeReady[c]) BossFreezeReady.Remove(c);
    }

    // ---- cold look telegraph ------------------------------------------------------
    //
    // Severity ladder: 0 none, 1 slowed only, 1-4 chilled by stack count, 5 frozen.
    public static int LookLevel(Character target)
    {
      // Chill levels scale stacks into 1–4; with a max of 4, stacks 1, 2 and 3 give ceil(1.33)=2,
      // ceil(2.67)=3 and 4. The floor of 2 on `top` keeps the divisor above zero.
      var data = Live(target);
      if (data == null) return SlowOf(target) > 0f ? 1 : 0;
      if (data.Frozen) return 5;
      var top = Mathf.Max(2, (int)PerkConfig.COLD_STEEL_MAX_STACKS_v);
      return Mathf.Clamp(Mathf.CeilToInt(data.Stacks * 4f / (top - 1)), 1, 4);
    }

    // Coverage of the ice shells over the chilled-to-frozen ramp.
    public static float CoverageFor(Character target)
    {
      var data = Live(target);
      if (data == null) return 0f;
      if (data.Frozen) return 1.05f;
      // With a max of 4, stacks 1, 2 and 3 give 0.18, 0.405 and 0.63. A max of 2 returns 0.18
      // directly, which avoids dividing by zero.
      var top = Mathf.Max(2, (int)PerkConfig.COLD_STEEL_MAX_STACKS_v);
      return top == 2 ? 0.18f : Mathf.Lerp(0.18f, 0.63f, (data.Stacks - 1f) / (top - 2f));
    }

    internal static void VisualState(Character target, out bool frozen, out int level,
      out float coverage)
    {
      // Gives the same results as LookLevel and CoverageFor with a single Live call, so their
      // formulas must be kept in step.
      var data = Live(target);
      frozen = data != null && data.Frozen;
      if (data == null)
      {
        level = SlowOf(target) > 0f ? 1 : 0;
        coverage = 0f;
        return;
      }
      if (frozen) { level = 5; coverage = 1.05f; return; }
      var top = Mathf.Max(2, (int)PerkConfig.COLD_STEEL_MAX_STACKS_v);
      level = Mathf.Clamp(Mathf.CeilToInt(data.Stacks * 4f / (top - 1)), 1, 4);
      coverage = top == 2 ? 0.18f : Mathf.Lerp(0.18f, 0.63f, (data.Stacks - 1f) / (top - 2f));
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    [HarmonyPostfix]
    private static void Character_OnDestroy_ColdSteel_Postfix(Character __instance)
    {
      try
      {
        // ReferenceEquals tests for a real null only, so an entry keyed by a Unity object that is
        // already being destroyed is still removed.
        if (ReferenceEquals(__instance, null)) return;
        FrostData d;
        // Only a frozen entry decrements the counter; the other maps hold no counted state.
        if (Chilled.TryGetValue(__instance, out d) && d.Frozen) _frozenCount = Mathf.Max(0, _frozenCount - 1);
        Chilled.Remove(__instance);
        Lingering.Remove(__instance);
        BossFreezeReady.Remove(__instance);
        HalfStack.Remove(__instance);
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogWarning("[ColdSteel] cleanup failed: " + ex.Message);
      }
    }

    // ---- shatter: a crushing hit on a frozen character --------------------------------

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Character_Damage_Shatter_Prefix(Character __instance, HitData hit)
    {
      try
      {
        // Skip the Live()/frozen scan entirely while nothing is frozen
        if (_frozenCount <= 0 || hit == null || hit.m_skill == Skills.SkillType.None
          || hit.GetTotalDamage() <= 0f || hit.m_damage.m_blunt <= 0f) return;
        var data = Live(__instance);
        if (data == null || !data.Frozen || data.FrozenFrame == Time.frameCount) return;
        // Scales every damage type by one plus the bonus; a bonus of 0.5 makes the hit deal 1.5
        // times its damage.
        hit.m_damage.Modify(1f + data.Bonus);
        // Shattering removes the freeze, so each freeze pays the bonus at most once.
        Shatter(__instance, hit.m_point);
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogWarning("[ColdSteel] shatter failed: " + ex.Message);
      }
    }

    // ---- slow for a chilled character ------------------------------------------------

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    [HarmonyPostfix]
    private static void SEMan_ApplyStatusEffectSpeedMods_Postfix(ref float speed,
      Character ___m_character)
    {
      // One pass per move for every character in the world; skip it while nothing is chilled
      if (Chilled.Count == 0 && Lingering.Count == 0) return;
      try
      {
        var character = ___m_character;
        // Players are never slowed, matching the early returns in the hit handlers.
        if (character == null || character is Player) return;
        var slow = SlowOf(character);
        // A slow of 0.45 leaves 55% of the incoming speed.
        if (slow > 0f) speed = speed * (1f - slow);
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogWarning("[ColdSteel] slow failed: " + ex.Message);
      }
    }

    // ---- frozen entity AI skip --------------------------------------------------------

    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool BaseAI_UpdateAI_Prefix(Character ___m_character, ref bool __result)
    {
      // Returning false skips the original, and the result is forced to true; the same applies to
      // the two subclass patches below.
      return !SkipAI(___m_character, ref __result);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool MonsterAI_UpdateAI_Prefix(Character ___m_character, ref bool __result)
    {
      return !SkipAI(___m_character, ref __result);
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool AnimalAI_UpdateAI_Prefix(Character ___m_character, ref bool __result)
    {
      return !SkipAI(___m_character, ref __result);
    }

    // ---- lock head tracking while frozen ---------------------------------------------

    [HarmonyPatch(typeof(CharacterAnimEvent), "UpdateHeadRotation")]
    [HarmonyPrefix]
    private static bool CharacterAnimEvent_UpdateHeadRotation_Prefix(Character ___m_character)
    {
      // Head rotation runs normally unless this character is frozen.
      return _frozenCount <= 0 || !IsFrozen(___m_character);
    }

    // Hold the last look direction so the animator does not follow the live target.
    [HarmonyPatch(typeof(CharacterAnimEvent), "UpdateLookat")]
    [HarmonyPrefix]
    private static bool CharacterAnimEvent_UpdateLookat_Prefix(
      CharacterAnimEvent __instance,
      Character ___m_character,
      Animator ___m_animator,
      Transform ___m_head,
      Vector3 ___m_headLookDir,
      float ___m_lookAtWeight)
    {
      // Most entities are not frozen; fall straight through
      if (_frozenCount <= 0 || !IsFrozen(___m_character)) return true;
      try
      {
        // Holds the gaze along the stored head direction, 10 units ahead of the head, with the
        // component's own weights, instead of following the current target.
        if (__instance.m_headRotation && ___m_head != null && ___m_animator != null)
        {
          if (___m_headLookDir != Vector3.zero)
            ___m_animator.SetLookAtPosition(___m_head.position + ___m_headLookDir * 10f);
          // Attached characters get no body look weight.
          var bodyWeight = ___m_character.IsAttached() ? 0f : __instance.m_bodyLookWeight;
          ___m_animator.SetLookAtWeight(___m_lookAtWeight, bodyWeight, __instance.m_headLookWeight,
            __instance.m_eyeLookWeight, __instance.m_lookClamp);
        }
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogWarning("[ColdSteel] holding the frozen head failed: " + ex.Message);
      }
      // Never run the original while frozen: it would point the head at the live target
      return false;
    }

    private static bool SkipAI(Character character, ref bool result)
    {
      // Returning false lets the original UpdateAI run.
      if (_frozenCount <= 0) return false;   // common case: nothing frozen
      try
      {
        if (!IsFrozen(character)) return false;
        // Clearing the move direction stops any movement left over from the last AI tick.
        character.SetMoveDir(Vector3.zero);
        result = true;
        return true;   // skip the original UpdateAI
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogWarning("[ColdSteel] freeze AI failed: " + ex.Message);
        // On an exception the original AI runs, so a failure does not lock the character.
        return false;
      }
    }

    public static string DebugState()
    {
      var active = 0; var frozen = 0; var info = string.Empty;
      // Merges keys from three maps so characters that are only lingering or on boss cooldown are
      // also reported.
      var all = new System.Collections.Generic.HashSet<Character>(Chilled.Keys);
      all.UnionWith(Lingering.Keys); all.UnionWith(BossFreezeReady.Keys);
      foreach (var c in all)
      {
        if (c == null) continue;
        // Live and SlowOf may remove expired entries as a side effect, which is safe here because
        // iteration runs over the copied set.
        var d = Live(c); var slow = SlowOf(c);
        float ready; var cooling = BossFreezeReady.TryGetValue(c, out ready) && Time.time < ready;
        if (d == null && slow <= 0f && !cooling) continue;
        if (d != null) { active++; if (d.Frozen) frozen++; }
        info += " | " + c.m_name + (c.IsBoss() ? " (boss)" : string.Empty) + " stacks=" + (d != null ? d.Stacks : 0)
          + (d != null && d.Frozen ? " FROZEN " + (d.FrozenUntil - Time.time).ToString("0.0") + "s" : string.Empty)
          + " slow=" + Mathf.RoundToInt(slow * 100f) + "%" + (cooling ? " refreeze in " + (ready - Time.time).ToString("0.0") + "s" : string.Empty)
          + " v=" + c.GetVelocity().magnitude.ToString("0.0");
      }
      // Reports the counts along with the config values, converting the bonus and per-stack slow
      // fractions to rounded percentages.
      return "chilled=" + active + " frozen=" + frozen + " shattered=" + _shattered
        + " bonus=+" + Mathf.RoundToInt(PerkConfig.COLD_STEEL_SHATTER_BONUS_v * 100f) + "% stacks="
        + PerkConfig.COLD_STEEL_MAX_STACKS_v + " timeout=" + PerkConfig.COLD_STEEL_STACK_TIMEOUT_v + " freeze="
        + PerkConfig.COLD_STEEL_FREEZE_DURATION_v + " boss=" + PerkConfig.COLD_STEEL_BOSS_FREEZE_DURATION_v + "/" + PerkConfig.COLD_STEEL_BOSS_FREEZE_COOLDOWN_v + "s slow/stack="
        + Mathf.RoundToInt(PerkConfig.COLD_STEEL_SLOW_PER_STACK_v * 100f) + "% linger=" + PerkConfig.COLD_STEEL_SLOW_LINGER_v + "s" + info;
    }
  }
}
