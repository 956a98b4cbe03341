// Stand-in for the game's Humanoid (inventory, equipped items, attacks) and Player (local player, id and name, stamina/eitr, messages, controls, auto-pickup, save/load).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] protected ItemDrop.ItemData m_rightItem;
    [NonSerialized] protected ItemDrop.ItemData m_leftItem;
    [NonSerialized] protected Attack m_currentAttack;
    [NonSerialized] protected VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        // A creature is given its default items (its weapons) and holds them.
        if (m_nview == null || !m_nview.IsOwner()) return;
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = m_inventory.AddItem(prefab, 1);
            if (item != null) EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (item.IsTwoHanded())
        {
            UnequipItem(m_rightItem, false);
            UnequipItem(m_leftItem, false);
            if (type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) m_leftItem = item;
            else m_rightItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch)
        {
            if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet)
        {
            // Worn armour: one piece of a kind.
            foreach (ItemDrop.ItemData worn in m_inventory.GetEquippedItems())
                if (worn.m_shared.m_itemType == type) worn.m_equipped = false;
        }
        else if (item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool)
        {
            if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
            UnequipItem(m_rightItem, false);
            m_rightItem = item;
        }
        else
        {
            return false;
        }
        item.m_equipped = true;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipment(this);
        m_inventory.UpdateTotalWeight();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipment(this);
        m_inventory.UpdateTotalWeight();
    }

    public override bool InAttack() => m_currentAttack != null && m_currentAttack.IsRunning();

    // Seconds the bow has been drawn while the attack is held (-1: not drawing); a weapon that must be reloaded after a shot.
    protected float m_attackDrawTime = -1f;
    private bool m_weaponLoaded = true;
    private float m_reloadProgress;

    /// <summary>How far the bow in hand is drawn: 0 (not drawing) to 1 (fully drawn).</summary>
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (m_attackDrawTime < 0f || weapon == null || !weapon.m_shared.m_attack.m_bowDraw) return 0f;
        float duration = GetAttackDrawDuration(weapon);
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    /// <summary>Seconds a full draw of the bow takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawDuration(ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_drawDurationMin;

    /// <summary>Seconds a reload of the weapon takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWeaponReloadTime(ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_reloadTime;

    public bool IsWeaponLoaded() => m_weaponLoaded;

    public void SetWeaponLoaded(bool loaded)
    {
        m_weaponLoaded = loaded;
        m_reloadProgress = 0f;
    }

    /// <summary>An unloaded weapon in hand reloads by itself between attacks, over its reload time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (m_weaponLoaded || InAttack() || weapon == null || !weapon.m_shared.m_attack.m_requiresReload) return;
        float time = GetWeaponReloadTime(weapon);
        m_reloadProgress += time > 0f ? dt / time : 1f;
        if (m_reloadProgress >= 1f) SetWeaponLoaded(true);
    }

    /// <summary>The running attack plays on; once over, the character may attack again. A held draw goes on, a reload too.</summary>
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateWeaponLoading(GetCurrentWeapon(), Time.fixedDeltaTime);
        if (m_attackDrawTime >= 0f) m_attackDrawTime += Time.fixedDeltaTime;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (!m_currentAttack.IsRunning()) m_currentAttack = null;
    }

    /// <summary>Starts an attack with the current weapon: stamina, then the attack's melee pass or projectile burst.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public void ClearAttack() => m_currentAttack = null;

    public void SetBlocking(bool blocking) => m_blocking = blocking;

    // Seconds the block has been held (-1 while not blocking); a hit met within the parry window is a parry.
    protected float m_blockTimer = -1f;
    public float m_perfectBlockInterval = 0.25f;
    public float m_blockStaminaDrain = 10f;

    /// <summary>The shield in the left hand, else the weapon in hand.</summary>
    public ItemDrop.ItemData GetCurrentBlocker() =>
        m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();

    /// <summary>
    /// A hit from the front against a raised block: the blocker's power (times its timed-block bonus
    /// for a parry) comes off the hit and stamina pays for it; a parry staggers the attacker, a
    /// broken guard staggers the blocker.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < m_perfectBlockInterval;
        float power = blocker.GetBlockPower() * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float damage = hit.GetTotalDamage();
        UseStamina(m_blockStaminaDrain * Mathf.Clamp01(damage / Mathf.Max(power, 1f)));
        hit.BlockDamage(power);
        if (parry && attacker != null) attacker.Stagger(-hit.m_dir);
        else if (damage > power) Stagger(hit.m_dir);
        return true;
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr)
    {
    }

    /// <summary>The armour of what the character wears and holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) armor += item.GetArmor();
        return armor;
    }

    /// <summary>The sum of the equipped items' movement modifiers (a heavy weapon or shield slows its carrier).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetEquipmentMovementModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) modifier += item.m_shared.m_movementModifier;
        return modifier;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxStamina = 100f;
    public float m_baseEitr;
    public float m_dodgeStaminaUsage = 10f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private long m_playerID;
    private string m_playerName = "";
    private int m_modelIndex;
    private float m_stamina = 100f;
    private float m_eitr;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir;
    private bool m_dodgeInvincible;
    private bool m_inDodge;
    private float m_dodgeTimer;
    [NonSerialized] private Skills m_skills;

    /// <summary>A food the player has eaten: its values hold for its burn time.</summary>
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public const float FoodRegenInterval = 10f;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_currentAttack != null && !m_currentAttack.IsRunning()) m_currentAttack = null;
        AutoPickup();
    }

    public float m_autoPickupRange = 2f;

    /// <summary>Drops that may be picked up by walking over them go into the inventory once they lie within reach of the player's middle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup()
    {
        if (IsDead()) return;
        Vector3 centre = transform.position + Vector3.up;
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
            if (item != null && item.m_autoPickup && Vector3.Distance(item.transform.position, centre) < m_autoPickupRange)
                item.Pickup(this);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateDodge(dt);
        m_blockTimer = !m_blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;
        if (!m_onGround && (m_airTime += dt) >= 0.5f) m_onGround = true;
        float max = GetMaxStamina();
        if (IsCrouching() && m_moveDir.magnitude > 0f) UpdateSneak(dt);
        else if (m_stamina < max) m_stamina = Mathf.Min(max, m_stamina + 6f * dt);
        float maxEitr = GetMaxEitr();
        float eitrRegen = 1f;
        m_seman.ModifyEitrRegen(ref eitrRegen);
        if (m_eitr < maxEitr) m_eitr = Mathf.Min(maxEitr, m_eitr + 2f * eitrRegen * dt);
        UpdateFood(dt, false);
    }

    /// <summary>Foods burn down; while any is eaten, the foods set the max health and heal their regeneration every interval.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        int before = m_foods.Count;
        foreach (Food food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(food => food.m_time <= 0f);
        if (m_foods.Count == 0 && before == 0 && !forceUpdate) return;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < FoodRegenInterval) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        float multiplier = 1f;
        m_seman.ModifyHealthRegen(ref multiplier);
        if (regen > 0f) Heal(regen * multiplier, true);
    }

    /// <summary>Eats a consumable: up to three different foods at once; the same food again is renewed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        m_foods.RemoveAll(food => food.m_item.m_shared.m_name == item.m_shared.m_name);
        if (m_foods.Count >= 3) return false;
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        UpdateFood(0f, true);
        return true;
    }

    public List<Food> GetFoods() => m_foods;

    /// <summary>A queued dodge starts when there is stamina for it; the dodge lasts 0.5 s and is invincible for its first 0.3 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge)
        {
            m_dodgeTimer += dt;
            m_dodgeInvincible = m_dodgeTimer < 0.3f;
            if (m_dodgeTimer >= 0.5f)
            {
                m_inDodge = false;
                m_dodgeInvincible = false;
            }
            return;
        }
        if (m_queuedDodgeTimer > 0f && IsOnGround() && !InAttack() && HaveStamina(m_dodgeStaminaUsage))
        {
            m_queuedDodgeTimer = 0f;
            UseStamina(m_dodgeStaminaUsage);
            m_inDodge = true;
            m_dodgeInvincible = true;
            m_dodgeTimer = 0f;
            m_lookDir = m_queuedDodgeDir;
        }
    }

    public bool InDodge() => m_inDodge;
    public bool IsDodgeInvincible() => m_dodgeInvincible;

    public float m_jumpStaminaUsage = 10f;
    private float m_airTime;

    // Stamina a second of crouch-walking costs.
    public float m_sneakStaminaDrain = 5f;

    /// <summary>Sneaking drains stamina; none comes back meanwhile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSneak(float dt)
    {
        UseStamina(m_sneakStaminaDrain * dt);
    }

    /// <summary>A jump costs stamina; the player lands half a second later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Jump(bool force = false)
    {
        if ((!IsOnGround() && !force) || !HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        m_airTime = 0f;
        base.Jump(force);
    }

    /// <summary>The player's input of one frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_running = run;
        m_walking = !run && movedir.magnitude > 0f && movedir.magnitude < 0.5f;
        m_crouching = crouch;
        m_blocking = blockHold;
        if (jump) Jump();
        if (dodge)
        {
            m_queuedDodgeTimer = 0.5f;
            m_queuedDodgeDir = movedir.sqrMagnitude > 0f ? movedir.normalized : m_lookDir;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            // A bow draws while the attack is held and shoots when let go fully drawn; let go sooner, the arrow is let down.
            if (attack || attackHold)
            {
                if (m_attackDrawTime < 0f && !InAttack()) m_attackDrawTime = 0f;
            }
            else if (m_attackDrawTime >= 0f)
            {
                bool drawn = GetAttackDrawPercentage() >= 1f;
                m_attackDrawTime = -1f;
                if (drawn) StartAttack(null, false);
            }
        }
        else if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float d = Vector3.Distance(player.transform.position, point);
            if (d < best)
            {
                best = d;
                closest = player;
            }
        }
        return closest;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public override bool IsPlayer() => true;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (ZNet.instance != null) ZNet.instance.SetCharacterID(GetZDOID());
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public int GetPlayerModel() => m_modelIndex;
    public void SetPlayerModel(int index) => m_modelIndex = index;
    public Skills GetSkills() => m_skills;

    /// <summary>Shows a message on the HUD (the host prints it).</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else MessageHud.Print(type, msg);
    }

    /// <summary>Called when the player has spawned into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        SetHealth(GetMaxHealth());
        m_stamina = GetMaxStamina();
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        return stamina;
    }
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount || m_maxStamina <= 0f;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());

    public float GetEitr() => m_eitr;
    public float GetMaxEitr()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        return eitr;
    }
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());

    /// <summary>Food values: the character's base values plus those of the foods eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_health;
        stamina = m_maxStamina;
        eitr = m_baseEitr;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    /// <summary>Use on another object (hold for a held use).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    private const int SaveVersion = 1;

    /// <summary>Writes the player's own fields; the reader must take them in the same order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(m_modelIndex);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != SaveVersion) throw new InvalidOperationException("Unknown player save version " + version);
        SetMaxHealth(pkg.ReadSingle());
        float health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_modelIndex = pkg.ReadInt();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_inventory.Load(pkg);
        m_rightItem = null;
        m_leftItem = null;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipment(this);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
        m_skills.Load(pkg);
        if (health > 0f) SetHealth(health);
    }
}
