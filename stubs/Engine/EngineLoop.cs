// Stand-in for the engine's player loop: the registry of live GameObjects and a frame driver for the host and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
            public bool Cancelled;
        }

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();

        internal static void Register(GameObject go)
        {
            if (!s_objects.Contains(go)) s_objects.Add(go);
        }

        internal static void Unregister(GameObject go) => s_objects.Remove(go);

        // A prefab as the game loads it: a root outside the scene that never wakes; its copies are scene objects.
        public static GameObject Asset(string name) => new GameObject(name, false) { m_asset = true };

        internal static GameObject[] LiveObjects() => s_objects.ToArray();

        // The live GameObjects that have no parent, in the order they were made.
        public static GameObject[] Roots() => s_objects.FindAll(go => go.transform.m_parent == null).ToArray();

        internal static int RootIndex(GameObject go)
        {
            int i = 0;
            foreach (GameObject o in s_objects)
            {
                if (ReferenceEquals(o, go)) return i;
                if (o.transform.m_parent == null) i++;
            }
            return -1;
        }

        internal static void AddCoroutine(Coroutine co) => s_coroutines.Add(co);
        internal static void AddInvocation(Invocation inv) => s_invokes.Add(inv);
        internal static void ScheduleDestroy(Object obj, float due) => s_destroys.Add((obj, due));

        // One frame: Time moves on, then Start, FixedUpdate steps, Update, Invoke timers, coroutines, LateUpdate,
        // end-of-frame coroutines, and the destroys that have fallen due.
        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // This clock advances only by the step given. Unity reads realtimeSinceStartup from
            // the wall clock, independent of frames.
            Time.realtimeSinceStartup += deltaTime;
            // Nothing caps the step here: a deltaTime of 1 with a fixed step of 0.02 runs 50
            // FixedUpdate passes in one frame. Unity clamps Time.deltaTime and the number of fixed
            // steps with Time.maximumDeltaTime.
            float scaled = deltaTime * Time.timeScale;
            Time.deltaTime = scaled;
            Time.time += scaled;
            Time.frameCount++;

            List<MonoBehaviour> running = Running();
            foreach (MonoBehaviour mb in running)
                if (!mb.m_started && IsRunning(mb)) mb.RunStart();

            while (Time.fixedDeltaTime > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send(running, "FixedUpdate");
                RunCoroutines(Coroutine.Wait.FixedUpdate);
            }
            Time.deltaTime = scaled;

            Send(running, "Update");
            RunInvokes();
            RunCoroutines(Coroutine.Wait.Frame);
            Send(running, "LateUpdate");
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            RunDestroys();
        }

        // Destroys every object and resets the clock.
        public static void Clear()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (go.transform.m_parent == null) Object.DestroyImmediate(go);
            s_objects.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroys.Clear();
            Time.Reset();
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb && mb.m_enabled) list.Add(mb);
            }
            return list;
        }

        static bool IsRunning(MonoBehaviour mb) =>
            Object.Alive(mb) && mb.m_enabled && mb.m_awoken && mb.m_go != null && mb.m_go.activeInHierarchy;

        static void Send(List<MonoBehaviour> running, string message)
        {
            foreach (MonoBehaviour mb in running)
            {
                if (!IsRunning(mb) || !mb.HasMessage(message)) continue;
                if (!mb.m_started) mb.RunStart();
                mb.Message(message);
            }
        }

        static void RunInvokes()
        {
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (inv.Cancelled || !Object.Alive(inv.Owner))
                {
                    s_invokes.Remove(inv);
                    continue;
                }
                if (inv.Due > Time.time) continue;
                if (inv.Repeat > 0f) inv.Due += inv.Repeat;
                else
                {
                    s_invokes.Remove(inv);
                    inv.Owner.m_invokes.Remove(inv);
                }
                inv.Owner.Message(inv.Method);
            }
        }

        static void RunCoroutines(Coroutine.Wait phase)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) s_coroutines.Remove(co);
                else if (co.Ready(phase)) co.Advance();
            }
        }

        static void RunDestroys()
        {
            var due = new List<Object>();
            for (int i = s_destroys.Count - 1; i >= 0; i--)
                if (s_destroys[i].due <= Time.time)
                {
                    due.Add(s_destroys[i].obj);
                    s_destroys.RemoveAt(i);
                }
            for (int i = due.Count - 1; i >= 0; i--)
                if (Object.Alive(due[i])) due[i].DestroyNow();
        }
    }
}
