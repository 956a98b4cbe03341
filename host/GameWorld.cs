// The example host's game world: the item database, the scene's prefabs, the server and the
// local player, set up in the order the game itself does it.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        public const long LocalPlayerId = 1001;

        /// <summary>The game's start: the item database and the scene with its prefabs.</summary>
        public static void CreateDatabases()
        {
            // Both components read their lists in Awake, so the object wakes once they are filled.
            var main = new GameObject("_GameMain");
            main.SetActive(false);
            Object.DontDestroyOnLoad(main);
            main.AddComponent<Game>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Console>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            GameObject wood = Item("Wood", "$item_wood", 50, 2f);
            // The game's drop sparkle: a particle system with its renderer on the drop's root.
            wood.AddComponent<ParticleSystem>();
            wood.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "item_sparkle" };
            db.m_items.Add(wood);
            db.m_items.Add(Item("Stone", "$item_stone", 50, 2f));
            scene.m_prefabs.AddRange(db.m_items);
            scene.m_prefabs.Add(Ragdoll("Draugr_ragdoll"));
            AddBuildPrefabs(db, scene);
            AddCombatPrefabs(db, scene);
            AddEffectsPrefabs(db, scene);
            AddPerksPrefabs(db, scene);
            AddUpkeepPrefabs(db, scene);
            AddMarksPrefabs(db, scene);
            AddWoundsPrefabs(db, scene);
            main.SetActive(true);
        }

        static partial void AddBuildPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddCombatPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddEffectsPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddUpkeepPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddMarksPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddWoundsPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddPlayerBody(GameObject player);
        static partial void AddPlayerHitEffects(Player player);
        static partial void AddPerksPrefabs(ObjectDB db, ZNetScene scene);
        static partial void AddPlayerModel(GameObject player);

        /// <summary>A prefab: a root object outside the scene, as the game's are, so its components do not wake.</summary>
        internal static GameObject Prefab(string name) => EngineLoop.Asset(name);

        internal static GameObject Item(string prefab, string name, int stack, float weight)
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_weight = weight;
            return go;
        }

        private static GameObject Ragdoll(string prefab)
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<Ragdoll>();
            return go;
        }

        /// <summary>A world in single-player: this machine is the server (or, with <paramref name="server"/> false, a client).</summary>
        public static void StartServer(bool server = true)
        {
            var net = new GameObject("_ZNet");
            net.SetActive(false);
            net.AddComponent<ZNet>().m_isServer = server;
            net.SetActive(true);
        }

        public static Player SpawnLocalPlayer(string name)
        {
            var go = new GameObject("Player");
            go.transform.position = new Vector3(0f, 0f, 0f);
            go.AddComponent<ZNetView>();
            AddPlayerModel(go);
            AddPlayerBody(go);
            Player player = go.AddComponent<Player>();
            AddPlayerHitEffects(player);
            player.SetPlayerID(LocalPlayerId, name);
            player.m_baseEitr = 100f; // the eitr of the food the character has eaten
            Game.instance.m_playerProfile = new PlayerProfile(LocalPlayerId, name);
            player.SetLocalPlayer();
            player.OnSpawned();
            return player;
        }
    }
}
