// Stand-in for the modding library's prefab manager: clones and empty prefabs kept under a hidden holder, added to the game's scene prefabs, and the "vanilla prefabs available" event the host raises.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        /// Raised by the host once the game's scene prefabs and item database exist.
        public static event Action OnVanillaPrefabsAvailable;

        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private GameObject _holder;

        /// The prefabs added by plug-ins.
        public IReadOnlyList<GameObject> Prefabs => _prefabs;

        /// Puts the prefabs added so far into the scene and gives the pieces their resources, then raises OnVanillaPrefabsAvailable.
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (GameObject prefab in Instance._prefabs) AddToScene(prefab);
            foreach (Entities.CustomPiece piece in PieceManager.Instance.Pieces) piece.ResolveRequirements();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // Inactive, so the prefabs kept under it stay out of the running world.
        private Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("PrefabHolder");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Holder, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetVanillaPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning("Could not clone " + baseName + " as " + name + ": no such prefab");
                return null;
            }
            GameObject clone = Object.Instantiate(source, Holder);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || _prefabs.Contains(prefab)) return;
            _prefabs.Add(prefab);
            AddToScene(prefab);
        }

        private static GameObject GetVanillaPrefab(string name)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        private static void AddToScene(GameObject prefab)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }
    }
}
