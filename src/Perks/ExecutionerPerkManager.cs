// The Executioner's perks: list, level check, the Rending Rhythm stacks, Hemorrhage and Execute.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimClassObelisk;
using ValheimClassObelisk.Fx;

/// <summary>A player's perk stacks and when they run out (Rending Rhythm, Spear Storm).</summary>
internal sealed class Stacks
{
    public int Count;
    public float Until;
}

public static class ExecutionerPerkManager
{
    // The perk window reads these; PerkText rewrites the descriptions with live values before each Build.
    public static readonly List<PerkInfo> Perks = new List<PerkInfo>
    {
        new PerkInfo(10, "Chopper's Training", "+8% axe damage in combat and +15% axe damage to trees, logs and stumps."),
        new PerkInfo(20, "Woodsman's Carry", "Axes weigh 20% less and no longer slow you while equipped. Any wood you haul feels 25% lighter to a woodsman's muscles."),
        new PerkInfo(30, "Rending Rhythm", "Axe hits build up to 15 stacks: each stack grants +1.5% damage and +1.5% axe attack speed. Normal attacks add 1 stack, secondary attacks add 2. Stacks last 8s and every hit refreshes them."),
        new PerkInfo(40, "Hemorrhage", "Slashing and piercing hits open bleeding wounds: each stack bleeds 1% of the hit every second for 5s. Up to 15 stacks; a two-handed slashing weapon adds 3 per hit. Bloodless foes do not bleed."),
        new PerkInfo(50, "Execute", "+15% axe damage, and a further +10% against enemies below 40% health."),
    };

    private static readonly Dictionary<Character, Stacks> Rending = new Dictionary<Character, Stacks>();

    internal static void Forget(Player player)
    {
        Rending.Remove(player);
    }

    public static bool HasExecutionerPerk(Player player, int level)
    {
        return PerkHook.AtLevel(player, PlayerClass.Executioner, level);
    }

    /// <summary>
    /// An axe hit adds Rending Rhythm stacks (1, or 2 for a secondary attack) up to the cap and
    /// refreshes them (the hit hook calls this).
    /// </summary>
    public static void AddRendingStacks(Player player, int added, Vector3 point)
    {
        if (player == null)
            return;
        int max = PerkConfig.Int("RENDING_RHYTHM_MAX_STACKS", 15);
        float ttl = PerkConfig.Float("RENDING_RHYTHM_DURATION", 8f);
        int count = Mathf.Min(max, GetRendingStacks(player) + added);
        Rending[player] = new Stacks { Count = count, Until = Time.time + ttl };
        // The icon first: the edge glow watches for it.
        ExecutionerBuffVisibility.ShowRendingRhythm(player, count, max, ttl);
        ExecutionerFx.RendingEdge(player, ttl);
        ExecutionerFx.Rend(point, count, max);
    }

    /// <summary>
    /// A slashing or piercing hit opens bleeding wounds on a creature that bleeds: stacks (3 from a
    /// slashing hit of a slow two-handed weapon, else 1) up to the cap, all refreshed; each stack
    /// bleeds a share of this hit every second.
    /// </summary>
    public static void AddHemorrhage(Player player, Character target, HitData hit, bool twoHanded)
    {
        if (player == null || target == null || target.IsDead() || !Blood.Of(target).Bleeds)
            return;
        int added = twoHanded ? PerkConfig.Int("HEMORRHAGE_STACKS_PER_HEAVY_HIT", 3) : 1;
        float seconds = PerkConfig.Float("HEMORRHAGE_DURATION", 5f);
        HemorrhageBleed bleed = target.GetComponent<HemorrhageBleed>();
        if (bleed == null)
            bleed = target.gameObject.AddComponent<HemorrhageBleed>();
        bleed.Attacker = player;
        bleed.Stacks = Mathf.Min(PerkConfig.Int("HEMORRHAGE_MAX_STACKS", 15), (bleed.Active ? bleed.Stacks : 0) + added);
        bleed.PerSecond = bleed.Stacks * PerkConfig.Float("HEMORRHAGE_PERCENT", 0.01f) * hit.GetTotalDamage();
        bleed.Until = Time.time + seconds;
        float cut = hit.m_damage.m_slash + hit.m_damage.m_pierce;
        // The icon first: the bleed look watches the target's status.
        ExecutionerBuffVisibility.ShowBleeding(target, bleed.PerSecond * seconds, seconds);
        ExecutionerFx.Hemorrhage(target, hit.m_point, bleed.Stacks, seconds, twoHanded, cut > 0f ? hit.m_damage.m_pierce / cut : 0f, hit.m_dir);
    }

    // A slow two-handed melee weapon, by the animation the item is wielded with: bows, crossbows,
    // dual axes, dual knives and claws are none.
    private static bool IsSlowTwoHander(ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData.AnimationState state = weapon != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed;
        return state == ItemDrop.ItemData.AnimationState.TwoHandedAxe || state == ItemDrop.ItemData.AnimationState.Greatsword
            || state == ItemDrop.ItemData.AnimationState.TwoHandedClub || state == ItemDrop.ItemData.AnimationState.Atgeir;
    }

    public static bool IsBleedTick(HitData hit)
    {
        return hit != null && ReferenceEquals(hit, HemorrhageBleed.Ticking);
    }

    // A player's hit on a creature: Execute's low-health bonus before the damage; Rending Rhythm
    // stacks and Hemorrhage after it. The bleed's own ticks start nothing.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class HitPatch
    {
        private static Player Striker(Character victim, HitData hit)
        {
            Player player = hit != null ? hit.GetAttacker() as Player : null;
            return player == null || victim == null || victim is Player || IsBleedTick(hit) ? null : player;
        }

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            Player player = Striker(__instance, hit);
            if (player == null || hit.m_skill != Skills.SkillType.Axes || !HasExecutionerPerk(player, 50)
                || __instance.GetHealthPercentage() >= PerkConfig.Float("EXECUTE_THRESHOLD", 0.4f))
                return;
            hit.m_damage.Modify(1f + PerkConfig.Float("EXECUTE_LOW_HEALTH_BONUS", 0.1f));
            ExecutionerFx.Execute(hit.m_point);
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            Player player = Striker(__instance, hit);
            if (player == null)
                return;
            if (hit.m_skill == Skills.SkillType.Axes && HasExecutionerPerk(player, 30))
                AddRendingStacks(player, SecondaryAttack.Was(player) ? 2 : 1, hit.m_point);
            if (hit.m_damage.m_slash + hit.m_damage.m_pierce > 0f && HasExecutionerPerk(player, 40))
                AddHemorrhage(player, __instance, hit, hit.m_damage.m_slash > 0f && IsSlowTwoHander(ClassCombatManager.GetHitWeapon(player, hit)));
        }
    }

    /// <summary>The player's live Rending Rhythm stacks; 0 once they ran out.</summary>
    public static int GetRendingStacks(Player player)
    {
        if (player == null || !Rending.TryGetValue(player, out Stacks stacks))
            return 0;
        return Time.time < stacks.Until ? stacks.Count : 0;
    }
}

/// <summary>
/// A creature's Hemorrhage: every second until it runs out, slash damage of the stacks' share of the
/// opening hit, with the bleed look. The tick carries no skill: it is a share of a hit that already
/// had the class bonus.
/// </summary>
internal sealed class HemorrhageBleed : MonoBehaviour
{
    internal static HitData Ticking;
    internal Player Attacker;
    internal int Stacks;
    internal float PerSecond;
    internal float Until;
    private float _next;
    private Character _target;

    internal bool Active => Time.time < Until;

    private void Awake()
    {
        _target = GetComponent<Character>();
        _next = Time.time + 1f;
    }

    private void Update()
    {
        // The last tick falls on the moment the bleed runs out.
        if (_target == null || _target.IsDead() || _next > Until + 0.001f)
        {
            Destroy(this);
            return;
        }
        if (Time.time < _next)
            return;
        _next += 1f;
        HitData hit = new HitData();
        hit.m_attacker = Attacker != null ? Attacker.GetZDOID() : ZDOID.None;
        hit.m_damage.m_slash = PerSecond;
        hit.m_point = _target.GetCenterPoint();
        HitData before = Ticking;
        Ticking = hit;
        try
        {
            _target.Damage(hit);
        }
        finally
        {
            Ticking = before;
        }
        ExecutionerFx.BleedTick(_target, Stacks);
    }
}
