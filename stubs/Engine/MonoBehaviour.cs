// Stand-in for the engine's MonoBehaviour: life-cycle messages found by name, coroutines and Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        internal bool m_awoken;
        internal bool m_onEnabled;
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal readonly List<EngineLoop.Invocation> m_invokes = new List<EngineLoop.Invocation>();

        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_methods[(type, name)] = found;
                return found;
            }
        }

        internal bool HasMessage(string name) => FindMethod(GetType(), name) != null;

        internal object Message(string name) => Send(this, name);

        // Calls the named parameterless method; an exception is logged and the frame goes on, as in the engine.
        internal static object Send(Object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal void WakeAndEnable()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Message("Awake");
                if (m_destroyed || m_go == null || !m_go.activeInHierarchy) return;
            }
            if (m_enabled && !m_onEnabled)
            {
                m_onEnabled = true;
                Message("OnEnable");
            }
        }

        internal void DisableIfEnabled()
        {
            if (!m_onEnabled) return;
            m_onEnabled = false;
            Message("OnDisable");
        }

        internal void RunStart()
        {
            m_started = true;
            if (Message("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_go == null || !m_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_coroutines.ToArray())
                if (co.m_root == routine) StopCoroutine(co);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }

        // ---- Invoke ----

        public void Invoke(string methodName, float time) => AddInvoke(methodName, time, -1f);

        /// <summary>
        /// The repeat rate is passed on without any check here, whereas Unity's InvokeRepeating
        /// throws when the rate is not above a small positive bound.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => AddInvoke(methodName, time, repeatRate);

        void AddInvoke(string methodName, float time, float repeatRate)
        {
            var inv = new EngineLoop.Invocation { Owner = this, Method = methodName, Due = Time.time + Math.Max(0f, time), Repeat = repeatRate };
            m_invokes.Add(inv);
            EngineLoop.AddInvocation(inv);
        }

        public void CancelInvoke()
        {
            foreach (var inv in m_invokes) inv.Cancelled = true;
            m_invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            foreach (var inv in m_invokes.ToArray())
                if (inv.Method == methodName)
                {
                    inv.Cancelled = true;
                    m_invokes.Remove(inv);
                }
        }

        public bool IsInvoking() => m_invokes.Count > 0;

        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.Method == methodName);
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame { }

    public sealed partial class WaitForFixedUpdate { }

    // A running routine: a stack of nested enumerators and what the top one waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, FixedUpdate, EndOfFrame, Routine }

        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal Wait m_wait;
        internal float m_until;
        internal Coroutine m_waitFor;
        internal int m_frame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_stack.Clear();
        }

        // Whether the routine wants to go on at this point of the frame.
        internal bool Ready(Wait phase)
        {
            if (m_done) return false;
            bool later = Time.frameCount > m_frame;
            switch (m_wait)
            {
                case Wait.Frame: return phase == Wait.Frame && later;
                case Wait.Seconds: return phase == Wait.Frame && later && Time.time >= m_until;
                case Wait.Routine: return phase == Wait.Frame && later && (m_waitFor == null || m_waitFor.m_done);
                default: return m_wait == phase;
            }
        }

        // Runs the routine up to its next yield.
        internal void Advance()
        {
            while (!m_done)
            {
                if (!Object.Alive(m_owner) || m_owner.m_go == null || !m_owner.m_go.activeInHierarchy)
                {
                    Finish();
                    return;
                }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0)
                    {
                        Finish();
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                m_waitFor = null;
                m_frame = Time.frameCount;
                switch (y)
                {
                    case IEnumerator nested:
                        m_stack.Push(nested);
                        continue;
                    case WaitForSeconds s:
                        m_wait = Wait.Seconds;
                        m_until = Time.time + s.m_seconds;
                        return;
                    case WaitForFixedUpdate _:
                        m_wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        m_wait = Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        m_wait = Wait.Routine;
                        m_waitFor = other;
                        return;
                    default:
                        m_wait = Wait.Frame;
                        return;
                }
            }
        }

        void Finish()
        {
            m_done = true;
            m_stack.Clear();
            m_owner?.m_coroutines.Remove(this);
        }
    }
}
