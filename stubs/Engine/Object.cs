// Stand-in for the engine's Object base: names, instance ids, Destroy/Instantiate, and the rule that a destroyed object equals null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_nextId;

        readonly int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        internal string m_name = "";
        internal bool m_destroyed;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && c.m_go != null ? c.m_go.m_name : m_name;
            set
            {
                if (this is Component c && c.m_go != null) c.m_go.m_name = value ?? "";
                else m_name = value ?? "";
            }
        }

        public int GetInstanceID() => m_instanceId;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xa = Alive(x), ya = Alive(y);
            if (!xa || !ya) return xa == ya;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !Alive(this);
        }

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here, and any live object goes straight to DestroyNow.
        /// In Unity, DestroyImmediate reports an error and leaves an asset in place unless this
        /// argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is only one scene here, so nothing is ever unloaded; the mark is all there is.
            GameObject go = target as GameObject ?? (target as Component)?.m_go;
            // Any GameObject is marked here, nested or not. Unity accepts only a root object, or a
            // component on one, and warns otherwise.
            if (go != null) go.m_dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T tc) found.Add(tc);
            }
            return found.ToArray();
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.m_go;
            if (sourceGo == null)
            {
                // An object without a GameObject is copied here as a field-by-field clone. Its
                // non-serialized fields keep their values, and its [Serializable] class fields
                // stay shared with the original. Unity instead builds the copy from the object's
                // serialized data alone.
                Object copy = (Object)CopyValue(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), true, true);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(sourceGo, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map);
            root.name = sourceGo.name + "(Clone)";

            Transform t = root.transform;
            if (parent != null)
            {
                if (position.HasValue || worldPositionStays)
                {
                    Vector3 p = position ?? sourceGo.transform.position;
                    Quaternion r = rotation ?? sourceGo.transform.rotation;
                    t.SetParent(parent, false);
                    t.SetPositionAndRotation(p, r);
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            else if (position.HasValue)
            {
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else
            {
                t.localPosition = sourceGo.transform.position;
                t.localRotation = sourceGo.transform.rotation;
            }

            foreach (object made in map.Values)
                if (made is GameObject go) EngineLoop.Register(go);
            if (root.activeInHierarchy) root.Activate();
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, false);
            map[src] = go;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.m_activeSelf = src.m_activeSelf;
            Transform st = src.transform;
            if (st is RectTransform && !(go.transform is RectTransform)) go.ReplaceTransform(typeof(RectTransform));
            Transform dt = go.transform;
            map[st] = dt;
            dt.CopyLocalFrom(st);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || !Alive(c)) continue;
                var copy = (Component)CreateBare(c.GetType());
                copy.m_go = go;
                go.m_components.Add(copy);
                map[c] = copy;
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cc = CopyTree(child.m_go, map);
                cc.transform.SetParentRaw(dt);
            }
            return go;
        }

        internal static object CreateBare(Type type) => Activator.CreateInstance(type, true);

        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        // Bookkeeping fields of the base classes are set up by the copy itself, not copied.
        static bool IsBookkeeping(FieldInfo f)
        {
            Type d = f.DeclaringType;
            return d == typeof(Object) || d == typeof(Component) || d == typeof(Behaviour)
                || d == typeof(MonoBehaviour) || d == typeof(GameObject) || d == typeof(Transform);
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                bool engineType = type.Assembly == EngineAssembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsBookkeeping(f)) continue;
                    if (!engineType && !IsSerialized(f)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, engineType, false));
                }
            }
        }

        // The engine copies what it serializes: public or [SerializeField] fields, not static, readonly or [NonSerialized].
        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            Type t = f.FieldType;
            return IsSerializableType(t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : t);
        }

        static bool IsSerializableType(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.Assembly == EngineAssembly || (IsSerializableClass(t) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t));

        internal static bool IsSerializableClass(Type t) => t.IsDefined(typeof(SerializableAttribute), false);

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object CopyValue(object value, Dictionary<object, object> map, bool engine, bool top)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate || value is Type || value is MemberInfo) return value;
            if (!top && value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : value;
            if (map.TryGetValue(value, out object seen)) return seen;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                map[value] = copy;
                Type et = t.GetElementType();
                if (!et.IsPrimitive && !et.IsEnum && et != typeof(string))
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(CopyValue(array.GetValue(i), map, engine, false), i);
                return copy;
            }
            if (IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, engine, false));
                return list;
            }
            bool byValue = t.IsValueType || t.Assembly == EngineAssembly || (!engine && IsSerializableClass(t) && !t.IsGenericType) || top;
            if (!byValue) return value;
            object clone = MemberwiseCloneOf(value);
            if (!t.IsValueType) map[value] = clone;
            for (Type type = t; type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Object)) continue;
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                    f.SetValue(clone, CopyValue(f.GetValue(value), map, engine, false));
                }
            return clone;
        }

        static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object MemberwiseCloneOf(object value)
        {
            object clone = MemberwiseCloneMethod.Invoke(value, null);
            if (clone is Object o)
            {
                typeof(Object).GetField(nameof(m_instanceId), BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(o, System.Threading.Interlocked.Increment(ref s_nextId));
            }
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // Stand-in for the engine's Scene handle: one scene, loaded while the object lives.
    public partial struct Scene
    {
        internal GameObject m_owner;

        public bool isLoaded => Object.Alive(m_owner);
        /// <summary>
        /// The name is fixed here, whereas in Unity it is the scene's own name.
        /// </summary>
        public string name => "main";
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject
    {
        // Made as the engine makes them: constructed, then Awake and OnEnable.
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(System.Type type)
        {
            var so = (ScriptableObject)CreateBare(type);
            MonoBehaviour.Send(so, "Awake");
            MonoBehaviour.Send(so, "OnEnable");
            return so;
        }
    }
}
