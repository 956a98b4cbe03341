// Stand-in for the engine's GameObject: components, activation, tags and layers, hierarchy look-ups.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class GameObject
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;
        internal bool m_asset; // a prefab asset: outside the scene, it and what hangs under it never wake
        Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool register)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_go = this;
            m_components.Add(m_transform);
            if (register) EngineLoop.Register(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here. Unity only allows layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag is a plain string comparison. Unity
        /// throws when an undefined tag is set, and it reports an error when CompareTag is given an
        /// undefined tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public SceneManagement.Scene scene => new SceneManagement.Scene { m_owner = this };

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf || t.m_go.m_destroyed || t.m_go.m_asset) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Activate();
            else if (was && !now) Deactivate();
        }

        // Awake (first time) and OnEnable for every behaviour in the now active subtree.
        internal void Activate()
        {
            if (!m_activeSelf || m_destroyed) return;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && Alive(mb) && mb.m_go == this && activeInHierarchy)
                    mb.WakeAndEnable();
            // A particle system set to play on awake starts as its object comes alive.
            foreach (Component c in m_components.ToArray())
                if (c is ParticleSystem ps && !ps.isPlaying && ps.main.playOnAwake && activeInHierarchy)
                    ps.Play(false);
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_go.Activate();
        }

        internal void Deactivate()
        {
            if (!m_activeSelf) return;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && Alive(mb))
                {
                    mb.DisableIfEnabled();
                    mb.StopAllCoroutines();
                }
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_go.Deactivate();
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed || componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(m_transform)) ReplaceTransform(componentType);
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);

            var c = (Component)CreateBare(componentType);
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.WakeAndEnable();
            return c;
        }

        internal void ReplaceTransform(Type type)
        {
            Transform old = m_transform;
            var t = (Transform)CreateBare(type);
            t.m_go = this;
            t.CopyLocalFrom(old);
            t.m_parent = old.m_parent;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (Transform child in t.m_children) child.m_parent = t;
            old.m_children.Clear();
            old.m_parent = null;
            old.m_destroyed = true;
            m_components[0] = t;
            m_transform = t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    if (t.Name == type) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
                if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_transform.m_children)
            {
                if (!includeInactive && !child.m_go.m_activeSelf) continue;
                found = child.m_go.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (!includeInactive && !activeInHierarchy) return;
            CollectInChildren(includeInactive, results);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            foreach (Component c in m_components)
                if (c is T t) results.Add(t);
            foreach (Transform child in m_transform.m_children)
                if (includeInactive || child.m_go.m_activeSelf)
                    child.m_go.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                T found = t.m_go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // ---- look-ups and factories ----

        public static GameObject Find(string name)
        {
            // Only the exact name of an active object matches here, and the first match in
            // creation order is returned. Unity's Find also accepts a slash-separated path through
            // the hierarchy.
            foreach (GameObject go in EngineLoop.LiveObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Deactivate();
            DestroyTree();
            Transform parent = m_transform.m_parent;
            if (parent != null)
            {
                parent.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
        }

        void DestroyTree()
        {
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_go.DestroyTree();
            for (int i = m_components.Count - 1; i >= 1; i--)
                m_components[i].DestroyNow();
            m_transform.m_destroyed = true;
            m_destroyed = true;
            EngineLoop.Unregister(this);
        }
    }
}
