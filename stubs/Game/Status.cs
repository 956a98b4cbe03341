// Stand-in for the game's status effects: SEMan (add, tick, remove), StatusEffect, SE_Stats, SE_Burning, SE_Poison and SE_Frost.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds a copy of the effect set up on this character; an effect already on it is kept (its time reset when asked).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.m_ttl = statusEffect.m_ttl;
            }
            return existing;
        }
        // itemLevel, skillLevel and worldLevel are never used, so every copy keeps the template's
        // strength, unlike the game, which passes the levels on to the new effect.
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>Adds the effect of that name from the ObjectDB.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ticks every effect and removes the finished ones.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float factor = 1f;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(speed, ref factor, m_character, dir);
        speed *= factor;
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyEitrRegen(ref eitrMultiplier);
    }

    public void ModifyJump(Vector3 dir, ref Vector3 jump)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyJump(dir, ref jump);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;

    [NonSerialized] protected Character m_character;
    protected float m_time;
    [NonSerialized] protected GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player player) player.Message(m_startMessageType, m_startMessage);
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform, character.GetRadius() * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (GameObject go in m_startEffectInstances)
                if (go != null) Destroy(go);
        m_startEffectInstances = null;
        if (m_character != null)
        {
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
            if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player player) player.Message(m_stopMessageType, m_stopMessage);
        }
    }

    public virtual void ResetTime() => m_time = 0f;

    public float GetDuration() => m_time;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public float m_healthOverTime;
    public float m_healthOverTimeInterval = 5f;
    private float m_healthOverTimeTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime == 0f || m_character == null) return;
        m_healthOverTimeTimer += dt;
        if (m_healthOverTimeTimer < m_healthOverTimeInterval) return;
        m_healthOverTimeTimer = 0f;
        float ticks = m_ttl > 0f ? m_ttl / m_healthOverTimeInterval : 1f;
        float amount = m_healthOverTime / Mathf.Max(1f, ticks);
        if (amount > 0f) m_character.Heal(amount);
        else m_character.ApplyDamage(new HitData(-amount), true, false);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += m_speedModifier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) =>
        jump = new Vector3(jump.x * (1f + m_jumpModifier.x), jump.y * (1f + m_jumpModifier.y), jump.z * (1f + m_jumpModifier.z));
}

/// <summary>Damage over time: what was added is spread over the ticks left.</summary>
public partial class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public EffectList m_tickEffect = new EffectList();
    private float m_fireDamagePerHit;
    private float m_spiritDamagePerHit;
    private float m_fireDamageLeft;
    private float m_spiritDamageLeft;
    private float m_timer;

    private int TicksLeft() => Math.Max(1, (int)((m_ttl - m_time) / m_damageInterval));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / TicksLeft();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_spiritDamageLeft / TicksLeft();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_point = m_character.GetCenterPoint();
        hit.m_damage.m_fire = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        hit.m_damage.m_spirit = Mathf.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
        m_fireDamageLeft -= hit.m_damage.m_fire;
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        hit.ApplyResistance(m_character.GetDamageModifiers(), out HitData.DamageModifier mod);
        ApplyDotDamage(m_character, hit.m_damage.m_fire + hit.m_damage.m_spirit);
        m_tickEffect.Create(hit.m_point, Quaternion.identity, m_character.transform);
    }

    internal static void ApplyDotDamage(Character character, float damage)
    {
        if (damage > 0f) character.ApplyDamage(new HitData(damage), true, false);
    }
}

public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamage = 0.5f;
    public EffectList m_tickEffect = new EffectList();
    private float m_damagePerHit;
    private float m_damageLeft;
    private float m_timer;

    /// <summary>More poison lasts longer: the time left grows with the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage <= 0f) return;
        float ttl = m_baseTTL + damage * m_TTLPerDamage;
        m_ttl = Mathf.Max(m_ttl, m_time + ttl);
        m_damageLeft += damage;
        m_damagePerHit = m_damageLeft / Math.Max(1, (int)((m_ttl - m_time) / m_damageInterval));
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer -= m_damageInterval;
        float damage = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= damage;
        HitData hit = new HitData();
        hit.m_damage.m_poison = damage;
        hit.ApplyResistance(m_character.GetDamageModifiers(), out HitData.DamageModifier mod);
        SE_Burning.ApplyDotDamage(m_character, hit.m_damage.m_poison);
        m_tickEffect.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
    }
}

/// <summary>Frost slows: the more frost damage added, the longer it lasts.</summary>
public partial class SE_Frost : StatusEffect
{
    public float m_freezeTimeEnemy = 10f;
    public float m_freezeTimePlayer = 10f;
    public float m_minSpeedFactor = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage <= 0f || m_character == null) return;
        float maxTime = m_character.IsPlayer() ? m_freezeTimePlayer : m_freezeTimeEnemy;
        float add = damage / Mathf.Max(1f, m_character.GetMaxHealth()) * maxTime;
        m_ttl = Mathf.Min(m_time + maxTime, Mathf.Max(m_ttl, m_time) + add);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        float left = Mathf.Clamp01(GetRemaningTime() / Mathf.Max(0.01f, character.IsPlayer() ? m_freezeTimePlayer : m_freezeTimeEnemy));
        speed *= Mathf.Lerp(1f, m_minSpeedFactor, left);
    }
}
