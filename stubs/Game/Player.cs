// Stand-in for the game's Humanoid (inventory, equipped items, attacks) and Player (local player, id and name, stamina/eitr, messages, controls, save/load).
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
        m_inventory.UpdateTotalWeight();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        m_inventory.UpdateTotalWeight();
    }

    public override bool InAttack() => m_currentAttack != null && m_currentAttack.IsRunning();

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

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr)
    {
    }

    protected override float GetBodyArmor() => 0f;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
    }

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
        if (m_staggerTimer > 0f) m_staggerTimer -= Time.deltaTime;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateDodge(dt);
        float max = GetMaxStamina();
        if (m_stamina < max) m_stamina = Mathf.Min(max, m_stamina + 6f * dt);
        float maxEitr = GetMaxEitr();
        if (m_eitr < maxEitr) m_eitr = Mathf.Min(maxEitr, m_eitr + 2f * dt);
    }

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
        if (attack) StartAttack(null, false);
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
    public float GetMaxStamina() => m_maxStamina;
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

    /// <summary>Food values; here the base values only (no food is eaten).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_health;
        stamina = m_maxStamina;
        eitr = m_baseEitr;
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
