// Stand-in for the game's Character: health, the damage path (Damage -> RPC_Damage -> resistances -> health -> OnDeath), status effects, movement values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface IDestructible
{
    void Damage(HitData hit);
}

public partial class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public bool m_deathAnimation;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public float m_crouchSpeed = 2f;
    public float m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected Rigidbody m_body;
    [NonSerialized] protected SEMan m_seman;
    [NonSerialized] protected BaseAI m_baseAI;
    [NonSerialized] protected CapsuleCollider m_collider;
    protected Vector3 m_pushForce;
    protected float m_backstabTime = -99999f;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_dead;
    protected bool m_running;
    protected bool m_walking;
    protected bool m_crouching;
    protected bool m_blocking;
    protected bool m_onGround = true;
    protected float m_staggerDamage;
    protected float m_currentSpeed;
    private float m_currentHealth = -1f;
    private float m_maxHealth = -1f;
    private int m_level = 1;
    private bool m_pvp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_nview != null && !m_nview.IsValid()) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        CheckDeath();
        if (IsDead()) return;
        UpdateWalking(dt);
    }

    /// <summary>Movement speed from the walk/run/crouch state and the status effects' speed changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateWalking(float dt)
    {
        float speed = m_crouching ? m_crouchSpeed : m_running ? m_runSpeed : m_walking ? m_walkSpeed : m_speed;
        speed *= 1f + GetEquipmentMovementModifier();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentSpeed = m_moveDir.magnitude > 0f ? speed : 0f;
        if (m_body != null) m_body.linearVelocity = m_moveDir.normalized * m_currentSpeed + Vector3.up * m_body.linearVelocity.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Jump(bool force = false)
    {
        if (!m_onGround && !force) return;
        m_onGround = false;
        if (m_body != null) m_body.linearVelocity += Vector3.up * 8f;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public CapsuleCollider GetCollider() => m_collider;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsDead() => m_dead;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsMonsterFaction(float time) => !IsTamed() && m_faction != Faction.Players && m_faction != Faction.AnimalsVeg && m_faction != Faction.PlayerSpawned;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = Math.Max(1, level);
    public virtual bool IsBlocking() => m_blocking;
    public virtual bool InAttack() => false;
    public virtual bool IsAttached() => false;
    public bool IsOnGround() => m_onGround;
    public bool IsCrouching() => m_crouching;
    public bool IsRunning() => m_running && m_moveDir.magnitude > 0f;
    public bool IsWalking() => m_walking && m_moveDir.magnitude > 0f;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg, 0f);
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() / 2f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;

    public float GetMaxHealth() => m_maxHealth >= 0f ? m_maxHealth : m_health;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth() => m_currentHealth >= 0f ? m_currentHealth : GetMaxHealth();

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    /// <summary>The owner's character dies in the fixed update after its health has run out, once the hit that did it is done.</summary>
    private void CheckDeath()
    {
        if (!m_dead && GetHealth() <= 0f && (m_nview == null || m_nview.IsOwner())) OnDeath();
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;

    /// <summary>The entry of every hit: routed to the owner's RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Applies the hit on this instance right away by calling RPC_Damage directly, where the
        // game sends it through the network view as an RPC to the owner.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>The owner applies the hit: backstab, resistances, armor, health, staggering, status damage and death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking() && this is Humanoid humanoid) humanoid.BlockAttack(hit, attacker);
        if (attacker != null && m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(attacker);
        ApplyDamage(hit, true, true, mod);
        AddFireDamage(hit.m_damage.m_fire);
        AddSpiritDamage(hit.m_damage.m_spirit);
        AddPoisonDamage(hit.m_damage.m_poison);
        AddFrostDamage(hit.m_damage.m_frost);
        m_pushForce = hit.m_dir * hit.m_pushForce;
        float stagger = hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier;
        if (stagger > 0f) AddStaggerDamage(stagger, hit.m_dir);
    }

    protected virtual float GetBodyArmor() => 0f;

    public virtual float GetEquipmentMovementModifier() => 0f;

    /// <summary>Health falls by the hit's direct damage, frost included (burning, spirit and poison are applied as status effects; frost also slows).</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        HitData.DamageTypes d = hit.m_damage;
        float damage = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe + d.m_lightning + d.m_frost;
        if (triggerEffects && damage > 0f) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
    }

    private void AddFireDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectBurning) is SE_Burning burning) burning.AddFireDamage(damage);
    }

    private void AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit) is SE_Burning burning) burning.AddSpiritDamage(damage);
    }

    private void AddPoisonDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison poison) poison.AddDamage(damage);
    }

    private void AddFrostDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectFrost) is SE_Frost frost) frost.AddDamage(damage);
    }

    protected void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
        }
    }

    public bool IsStaggering() => m_staggerTimer > 0f;
    protected float m_staggerTimer;

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (forceDirection.sqrMagnitude > 0f) m_lookDir = -forceDirection.normalized;
    }

    /// <summary>Death: death effects (a ragdoll among them gets the drops), the creature's drops, then removal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath()
    {
        m_dead = true;
        GameObject[] made = m_deathEffects.Create(transform.position, transform.rotation, transform);
        // A dead player stays until the host respawns it.
        if (IsPlayer()) return;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject go in made)
        {
            Ragdoll ragdoll = go != null ? go.GetComponent<Ragdoll>() : null;
            if (ragdoll == null) continue;
            ragdoll.Setup(GetVelocity(), 0f, 0f, 0f, drop, GetLevel());
            drop = null;
        }
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
