// Stand-in for the game's items: ItemDrop (+ ItemData, SharedData), Inventory, ObjectDB, Recipe, Piece and CharacterDrop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public partial class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            TwoHandedWeaponLeft,
        }

        /// <summary>The animation set an item is wielded with: it tells weapons of one type and skill apart.</summary>
        public enum AnimationState
        {
            Unarmed,
            TwoHandedClub,
            Atgeir,
            TwoHandedAxe,
            Greatsword,
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_armor;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy of the item that shares the SharedData, as the game's items do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);

        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor = 0f) => m_shared.m_blockPower + Math.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        /// <summary>
        /// The armor here ignores the item's quality. The game's version adds armor per quality
        /// level above 1.
        /// </summary>
        public float GetArmor() => m_shared.m_armor;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    [NonSerialized] private ZNetView m_nview;
    // The drops lying in the world, for the players' auto-pickup.
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        return Pickup(player);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>Moves the item into the player's inventory and removes the drop.</summary>
    public bool Pickup(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || !player.GetInventory().CanAddItem(m_itemData)) return false;
        if (!player.GetInventory().AddItem(m_itemData)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.ClaimOwnership();
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("saved")) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("saved", true);
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("worldLevel", itemData.m_worldLevel);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
    }

    /// <summary>Spawns the item's drop prefab in the world holding the given amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public partial class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    /// <summary>
    /// This stub keeps no grid positions: room is only width times height minus the item count. The
    /// game's inventory places each item on a grid square.
    /// </summary>
    private int FreeSlots() => m_width * m_height - m_inventory.Count;

    private int StackRoom(string name, int quality, int worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel)
                room += item.m_shared.m_maxStackSize - item.m_stack;
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = StackRoom(item.m_shared.m_name, item.m_quality, item.m_worldLevel) + FreeSlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    /// <summary>Adds the item: first onto matching stacks, the rest as the item itself in a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData have in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (have == item || have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality || have.m_worldLevel != item.m_worldLevel) continue;
                int move = Math.Min(have.m_shared.m_maxStackSize - have.m_stack, item.m_stack);
                have.m_stack += move;
                item.m_stack -= move;
            }
        }
        if (item.m_stack > 0 && !m_inventory.Contains(item))
        {
            m_inventory.Add(item);
        }
        UpdateTotalWeight();
        return true;
    }

    /// <summary>Adds an amount of a prefab's item, split into stacks.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(drop.m_itemData, amount)) return null;
        ItemDrop.ItemData last = null;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            amount -= item.m_stack;
            AddItem(item);
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        UpdateTotalWeight();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        UpdateTotalWeight();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        UpdateTotalWeight();
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (name == null || item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
        m_totalWeight = total;
    }

    public float GetTotalWeight() => m_totalWeight;

    private const int SaveVersion = 1;

    /// <summary>Writes each item by its drop prefab name and its own values.</summary>
    public void Save(ZPackage pkg)
    {
        // The layout written here is this stub's own. It holds no grid positions or crafter, so
        // its packages cannot be read by the game's Inventory.Load, nor the game's by this Load.
        pkg.Write(SaveVersion);
        List<ItemDrop.ItemData> saved = m_inventory.FindAll(item => item.m_dropPrefab != null);
        pkg.Write(saved.Count);
        foreach (ItemDrop.ItemData item in saved)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_equipped);
        }
    }

    public void Load(ZPackage pkg)
    {
        if (pkg.ReadInt() != SaveVersion) throw new InvalidOperationException("Unknown inventory version");
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        UpdateTotalWeight();
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    /// <summary>Item prefabs (each with an ItemDrop), status effects and recipes; fill before Awake or call UpdateRegisters after.</summary>
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    protected virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name != null ? GetItemPrefab(name.GetStableHashCode()) : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    /// <summary>Rolls each drop's chance and amount (times the level where it says so).</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        Character character = GetComponent<Character>();
        Vector3 center = character != null ? character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), center, 0.5f);
    }

    /// <summary>Spawns each stack near the center, split by the item's stack size.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (KeyValuePair<GameObject, int> pair in drops)
        {
            int left = pair.Value;
            while (left > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = Instantiate(pair.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop item = go.GetComponent<ItemDrop>();
                int stack = item != null ? Math.Min(left, Math.Max(1, item.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (item != null)
                {
                    item.m_itemData.m_stack = stack;
                    item.Save();
                }
                left -= stack;
            }
        }
    }
}
