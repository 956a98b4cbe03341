// Stand-in for the engine's Component and Behaviour: the link to the owning GameObject and the enabled switch.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component
    {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string t) => m_go.CompareTag(t);

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public Component GetComponent(string type) => m_go.GetComponent(type);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_go.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform by itself is ignored silently here and only marks it
            // destroyed once its GameObject is gone. Unity also refuses to destroy a Transform on
            // its own, but it logs an error.
            if (this is Transform)
            {
                // A Transform goes only with its GameObject.
                if (m_go == null || m_go.m_destroyed) m_destroyed = true;
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.DisableIfEnabled();
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                if (mb.m_awoken) mb.Message("OnDestroy");
            }
            m_go?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public partial class Behaviour
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!(this is MonoBehaviour mb) || m_destroyed || m_go == null || !m_go.activeInHierarchy) return;
                if (value) mb.WakeAndEnable();
                else mb.DisableIfEnabled();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }
}
