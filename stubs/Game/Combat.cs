// Stand-in for the game's attacks and creatures' parts: Attack (melee pass, projectile burst), Projectile, SpawnAbility, BaseAI/MonsterAI/AnimalAI, Ragdoll, EffectList, CharacterAnimEvent, VisEquipment and the destructibles.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns each enabled effect prefab at the point (attached to the parent where it says so).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, Vector3 direction = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }

    public bool HasEffects()
    {
        foreach (EffectData effect in m_effectPrefabs)
            if (effect != null && effect.m_enabled && effect.m_prefab != null) return true;
        return false;
    }
}

[Serializable]
public partial class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_maxYAngle;
    public bool m_requiresReload;
    // A thrown weapon leaves the thrower's hand and inventory as it is fired.
    public bool m_consumeItem;
    // A crossbow's reload after each shot, and a bow's draw while the attack is held (seconds).
    public float m_reloadTime;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ItemDrop.ItemData m_ammoItem;
    [NonSerialized] private bool m_running;
    [NonSerialized] private float m_time;
    public float m_attackDuration = 0.4f;

    public class HitPoint
    {
        public GameObject go;
        public Vector3 avgPoint = Vector3.zero;
        public int count;
        public Vector3 firstPoint;
        public Collider collider;
        public Vector3 closestPoint;
        public float closestDistance = 999999f;
    }

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool IsRunning() => m_running;

    /// <summary>Runs the attack at once: eitr and stamina, then the projectile burst or the melee pass.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // In this stub Start plays no animation and settles the whole attack at once: costs, ammo,
        // the projectile burst or the melee pass. In the game the attack's animation is started
        // here, and the hits or shots come later, when that animation fires its trigger event.
        m_character = character;
        m_weapon = weapon;
        float eitr = GetAttackEitr();
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        // A blood-magic attack is paid in health; it cannot spend the last of it.
        float health = GetAttackHealth();
        if (health > 0f && character.GetHealth() <= health) return false;
        // A weapon that must be reloaded fires only loaded.
        if (m_requiresReload && !character.IsWeaponLoaded()) return false;
        character.UseStamina(stamina);
        if (eitr > 0f) character.UseEitr(eitr);
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        m_running = true;
        m_time = 0f;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        if (m_attackType == AttackType.Projectile)
        {
            if (!UseAmmo(out m_ammoItem))
            {
                m_running = false;
                return false;
            }
            FireProjectileBurst();
            if (m_requiresReload) character.SetWeaponLoaded(false);
            if (m_consumeItem)
            {
                character.UnequipItem(weapon, false);
                character.GetInventory().RemoveItem(weapon);
            }
        }
        else
        {
            DoMeleeAttack();
        }
        return true;
    }

    /// <summary>The attack's animation plays on for its duration, at the character's animator speed; then the attack is over.</summary>
    public void Update(float dt)
    {
        if (!m_running) return;
        Animator animator = m_character.GetComponentInChildren<Animator>();
        m_time += dt * (animator != null ? animator.speed : 1f);
        if (m_time >= m_attackDuration) m_running = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr() => m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth() => m_attackHealth;

    /// <summary>Takes one ammo of the weapon's ammo type from the inventory (none needed without an ammo type).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        foreach (ItemDrop.ItemData item in m_character.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
            ammoItem = item;
            break;
        }
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    private HitData MakeHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Fires the projectiles from the attacker's eye along its look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null
            ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        Vector3 dir = m_character.GetLookDir();
        Vector3 from = m_character.GetEyePoint() + dir * 0.5f;
        m_burstEffect.Create(from, Quaternion.LookRotation(dir));
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            HitData hit = MakeHit();
            hit.m_ranged = true;
            if (go.GetComponent<Projectile>() is Projectile projectile)
                projectile.Setup(m_character, dir * m_projectileVel, 10f, hit, m_weapon, m_ammoItem);
            else if (go.GetComponent<SpawnAbility>() is SpawnAbility ability)
                ability.Setup(m_character, dir * m_projectileVel, 10f, hit, m_weapon, m_ammoItem);
        }
    }

    /// <summary>Gathers what is in reach in front of the attacker, then hits each once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        List<HitPoint> hits = new List<HitPoint>();
        Vector3 origin = m_character.GetCenterPoint();
        Vector3 forward = m_character.GetLookDir();
        foreach (Character target in Character.GetAllCharacters())
        {
            if (target == m_character || target.IsDead()) continue;
            Vector3 to = target.GetCenterPoint() - origin;
            float distance = to.magnitude - target.GetRadius();
            if (distance > m_attackRange || Vector3.Angle(forward, to) > m_attackAngle / 2f) continue;
            Vector3 point = target.GetCenterPoint() - to.normalized * target.GetRadius();
            AddHitPoint(hits, target.gameObject, target.GetCollider(), point, distance, false);
        }
        // Trees, logs, rocks, pieces and loose bodies in reach are struck too (only what can take damage is damaged).
        foreach (Collider collider in Physics.OverlapSphere(origin, m_attackRange))
        {
            if (collider.isTrigger || collider.GetComponentInParent<Character>() != null) continue;
            Vector3 point = collider.ClosestPoint(origin);
            if (Vector3.Angle(forward, point - origin) > m_attackAngle / 2f) continue;
            AddHitPoint(hits, collider.GetComponentInParent<IDestructible>() is Component part ? part.gameObject : collider.gameObject, collider, point, Vector3.Distance(point, origin), false);
        }
        foreach (HitPoint hitPoint in hits)
        {
            IDestructible destructible = hitPoint.go.GetComponent<IDestructible>();
            if (destructible == null) continue;
            HitData hit = MakeHit();
            hit.m_point = hitPoint.avgPoint / hitPoint.count;
            hit.m_dir = (hit.m_point - origin).normalized;
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            destructible.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        HitPoint hitPoint = list.Find(h => h.go == go);
        if (hitPoint == null)
        {
            hitPoint = new HitPoint { go = go, collider = collider, firstPoint = point };
            list.Add(hitPoint);
        }
        hitPoint.avgPoint += point;
        hitPoint.count++;
        if (distance < hitPoint.closestDistance)
        {
            hitPoint.closestPoint = point;
            hitPoint.closestDistance = distance;
        }
    }
}

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>A flying projectile: moves each frame, hits the first character it reaches, falls to the ground, expires.</summary>
public partial class Projectile : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.1f;
    public float m_attackForce;
    public bool m_canChangeVisuals;
    public Skills.SkillType m_skill;
    public GameObject m_spawnOnHit;
    public GameObject m_spawnItemPrefab;
    public bool m_respawnItemOnHit;
    public Vector3 m_spawnOffset = Vector3.zero;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();

    [NonSerialized] public ItemDrop.ItemData m_spawnItem;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Character m_owner;
    [NonSerialized] private HitData m_originalHitData;
    private Vector3 m_vel;
    private bool m_didHit;
    private float m_timer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        // The hitNoise argument is dropped in this stub. In the game a projectile keeps it as the
        // range within which its hit alerts nearby creatures.
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData != null) m_skill = hitData.m_skill;
        if (item != null && m_respawnItemOnHit) m_spawnItem = item.Clone();
        if (m_attackForce == 0f && hitData != null) m_attackForce = hitData.m_pushForce;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    protected virtual void FixedUpdate()
    {
        if (m_didHit || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_timer += dt;
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 to = from + m_vel * dt;
        foreach (Character target in Character.GetAllCharacters())
        {
            if (target == m_owner || target.IsDead()) continue;
            Vector3 center = target.GetCenterPoint();
            Vector3 closest = ClosestOnSegment(from, to, center);
            if (Vector3.Distance(closest, center) > target.GetRadius() + m_rayRadius) continue;
            transform.position = closest;
            OnHit(target.GetCollider(), closest, false, (closest - center).normalized);
            return;
        }
        // Anything solid on the way that is no character (terrain, rocks, pieces, bodies) stops it; items lying about do not.
        Vector3 step = to - from;
        RaycastHit solid = default;
        bool struck = false;
        if (step.sqrMagnitude > 0f)
            foreach (RaycastHit hit in Physics.RaycastAll(from, step.normalized, step.magnitude, ~LayerMask.GetMask("item")))
                if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<Character>() == null &&
                    !hit.collider.transform.IsChildOf(transform) && (!struck || hit.distance < solid.distance))
                {
                    solid = hit;
                    struck = true;
                }
        if (struck)
        {
            transform.position = solid.point;
            OnHit(solid.collider, solid.point, false, solid.normal);
            return;
        }
        transform.position = to;
        // This stub takes height 0 as the ground everywhere instead of testing the terrain. On
        // raised land a shot stops only where the raycast above meets a collider.
        if (to.y < 0f)
        {
            OnHit(null, new Vector3(to.x, 0f, to.z), false, Vector3.up);
            return;
        }
        if (m_timer > m_ttl) ZNetScene.instance.Destroy(gameObject);
    }

    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float len = ab.sqrMagnitude;
        return len <= 0f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    /// <summary>The projectile struck a collider (or the ground when null): damage, effects, the item it leaves, removal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_pushForce = m_attackForce;
            target.Damage(hit);
        }
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_spawnItem != null && m_spawnItem.m_dropPrefab != null)
            ItemDrop.DropItem(m_spawnItem, 0, hitPoint + transform.TransformDirection(m_spawnOffset), transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    [NonSerialized] private Character m_owner;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private HitData m_hitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        m_hitData = hitData;
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (prefab == null) continue;
            GameObject go = Instantiate(prefab, transform.position, transform.rotation);
            // A spawned creature (a summon) is the owner of its own area; a bare area is the caster's.
            Character summon = go.GetComponent<Character>();
            Aoe aoe = go.GetComponentInChildren<Aoe>();
            if (summon != null || aoe != null) SetupAoe(summon != null ? summon : owner, velocity, aoe);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAoe(Character owner, Vector3 velocity, Aoe aoe)
    {
        if (aoe == null) return;
        aoe.m_owner = owner;
        aoe.m_hitData = m_hitData;
    }
}

/// <summary>An area that hits each character inside it once.</summary>
public partial class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public HitData m_hitData;
    private readonly List<Character> m_hitList = new List<Character>();

    protected virtual void FixedUpdate()
    {
        if (m_hitData == null) return;
        foreach (Character target in Character.GetAllCharacters())
        {
            if (target == m_owner || m_hitList.Contains(target) || Vector3.Distance(target.transform.position, transform.position) > m_radius) continue;
            m_hitList.Add(target);
            HitData hit = m_hitData.Clone();
            hit.m_point = target.GetCenterPoint();
            target.Damage(hit);
        }
    }
}

public partial class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool IsAlerted() => m_alerted;

    protected void SetAlerted(bool alert) => m_alerted = alert;

    public virtual bool HaveTarget() => false;

    public virtual void OnDamaged(Character attacker) => SetAlerted(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || other.m_faction == m_character.m_faction) continue;
            float d = Vector3.Distance(other.transform.position, transform.position);
            if (d < bestDistance && (CanSeeTarget(other) || CanHearTarget(other)))
            {
                best = other;
                bestDistance = d;
            }
        }
        return best;
    }

    public bool CanSeeTarget(Character target) => CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, 90f, m_alerted, false, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target)
    {
        if (target == null) return false;
        Vector3 to = target.GetCenterPoint() - eyePoint;
        if (to.magnitude > viewRange) return false;
        return alerted || Vector3.Angle(me.forward, to) <= viewAngle;
    }

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, float hearRange, Character target) =>
        target != null && Vector3.Distance(me.position, target.transform.position) <= hearRange;
}

public partial class MonsterAI : BaseAI
{
    private Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        // Here the monster only chooses and keeps a target. In the game this update also moves the
        // monster toward its target and attacks it.
        if (!base.UpdateAI(dt)) return false;
        UpdateTarget(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null) SetAlerted(true);
    }

    public Character GetTargetCreature() => m_targetCreature;

    public override bool HaveTarget() => m_targetCreature != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker != null && !attacker.IsDead()) m_targetCreature = attacker;
    }

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        SetTarget(attacker);
    }
}

public partial class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

/// <summary>A dead creature's body: holds its drops in the ZDO and spills them when it goes.</summary>
public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems = true;
    public bool m_float;
    public GameObject m_lootSpawnJoint;
    public Renderer m_mainModel;
    public EffectList m_removeEffect = new EffectList();
    [NonSerialized] private ZNetView m_nview;
    private Rigidbody[] m_bodies = new Rigidbody[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bodies = GetComponentsInChildren<Rigidbody>();
        Invoke(nameof(DestroyNow), m_ttl);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level = 1, bool cheated = false)
    {
        foreach (Rigidbody body in m_bodies)
            if (body != null) body.linearVelocity = velocity;
        if (m_dropItems && characterDrop != null && m_nview != null && m_nview.IsValid())
        {
            List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_drops, drops.Count);
            for (int i = 0; i < drops.Count; i++)
            {
                zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
                zdo.Set("drop_amount" + i, drops[i].Value);
            }
            if (cheated) zdo.Set(ZDOVars.s_cheated, 1);
        }
    }

    public Vector3 GetAverageBodyPosition()
    {
        if (m_bodies.Length == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        int count = 0;
        foreach (Rigidbody body in m_bodies)
        {
            if (body == null) continue;
            sum += body.position;
            count++;
        }
        return count > 0 ? sum / count : transform.position;
    }

    /// <summary>Spills the held drops and removes the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 at = GetAverageBodyPosition();
        m_removeEffect.Create(at, Quaternion.identity);
        ZDO zdo = m_nview.GetZDO();
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        int count = zdo.GetInt(ZDOVars.s_drops);
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i));
            int amount = zdo.GetInt("drop_amount" + i);
            if (prefab != null && amount > 0) drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
        }
        zdo.Set(ZDOVars.s_drops, 0);
        CharacterDrop.DropItems(drops, (m_lootSpawnJoint != null ? m_lootSpawnJoint.transform.position : at) + Vector3.up * 0.75f, 0.5f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Animation events and look-at of a character's model; holds its weights.</summary>
public partial class CharacterAnimEvent : MonoBehaviour
{
    public bool m_headRotation = true;
    public float m_bodyLookWeight = 0.1f;
    public float m_headLookWeight = 1f;
    public float m_eyeLookWeight;
    public float m_lookClamp = 0.5f;
    [NonSerialized] private Character m_character;
    [NonSerialized] private Animator m_animator;
    [NonSerialized] private Transform m_head;
    private Vector3 m_headLookDir;
    private float m_lookAtWeight;

    protected virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    // A model built before its character finds the character once both are there.
    protected virtual void Start()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
    }

    protected virtual void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null) return;
        UpdateHeadRotation(fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeadRotation(float dt)
    {
        m_headLookDir = Vector3.Lerp(m_headLookDir, m_character.GetLookDir(), Mathf.Clamp01(dt * 8f));
        m_lookAtWeight = m_headRotation ? 1f : 0f;
        UpdateLookat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLookat()
    {
        // Nothing is drawn here: the look weight is only held for the animator.
        if (!m_headRotation) m_lookAtWeight = 0f;
    }
}

/// <summary>What a character wears and holds, as model parts; holds the values.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public Texture m_emptyBodyTexture;
    public Texture m_emptyBodyBumpTexture;
    public Texture m_emptyLegsTexture;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();

    /// <summary>Shows what the owner holds (a copy of each held item's model under its hand) and keeps the hashes of its items' prefab names.</summary>
    internal void UpdateEquipment(Humanoid owner)
    {
        List<ItemDrop.ItemData> worn = owner.GetInventory().GetEquippedItems();
        m_rightItemInstance = Show(m_rightItemInstance, m_rightHand, owner.RightItem);
        m_leftItemInstance = Show(m_leftItemInstance, m_leftHand, owner.LeftItem);
        m_currentRightItemHash = Hash(owner.RightItem);
        m_currentChestItemHash = Hash(worn.Find(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest));
        m_currentLegItemHash = Hash(worn.Find(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs));
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>The hand's copy of the item's model: the prefab's children under an object of its name; another item's copy replaces it.</summary>
    private static GameObject Show(GameObject shown, Transform hand, ItemDrop.ItemData item)
    {
        GameObject prefab = item != null ? item.m_dropPrefab : null;
        if (shown != null && prefab != null && shown.name == prefab.name) return shown;
        if (shown != null) Destroy(shown);
        if (hand == null || prefab == null) return null;
        var model = new GameObject(prefab.name);
        model.transform.SetParent(hand, false);
        foreach (Transform part in prefab.transform) Instantiate(part.gameObject, model.transform, false);
        return model;
    }
}

/// <summary>A destructible object (rock, bush): health falls by its hits.</summary>
public partial class Destructible : MonoBehaviour, IDestructible, Hoverable
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private bool m_destroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_health > 0f) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => "";
    public string GetHoverName() => "";
}

/// <summary>A building piece's health: hits lower it, at zero the piece is removed.</summary>
public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private float m_currentHealth = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_currentHealth < 0f) m_currentHealth = m_health;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        m_currentHealth -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_currentHealth > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    public float GetHealthPercentage() => m_currentHealth < 0f ? 1f : Mathf.Clamp01(m_currentHealth / m_health);
}

/// <summary>A standing tree or a fallen log: chop damage lowers its health.</summary>
public abstract class Wood : MonoBehaviour, IDestructible
{
    public float m_health;
    public EffectList m_destroyedEffect = new EffectList();

    public abstract void Damage(HitData hit);

    protected void TakeChop(HitData hit)
    {
        // This stub subtracts chop and generic damage directly, with no resistances and no
        // tool-tier check. In the game a tree or log ignores hits from a tool below its minimum
        // tier.
        m_health -= hit.m_damage.m_chop + hit.m_damage.m_damage;
        if (m_health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class TreeBase : Wood
{
    public TreeBase() => m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => TakeChop(hit);
}

public partial class TreeLog : Wood
{
    public TreeLog() => m_health = 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => TakeChop(hit);
}
