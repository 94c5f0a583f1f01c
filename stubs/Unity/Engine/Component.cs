// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and ScriptableObject with Unity's message lifecycle.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        /// <summary>Awake has run (stand-in lifecycle bookkeeping).</summary>
        internal bool m_Awoken;

        /// <summary>Start has run (stand-in lifecycle bookkeeping).</summary>
        internal bool m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal virtual void DestroyComponent()
        {
            GameObject go = m_GameObject;
            if ((object)go != null && go.activeInHierarchy && this is Behaviour b && b.m_Enabled && m_Awoken)
            {
                Lifecycle.Send(this, "OnDisable");
            }
            if (m_Awoken)
            {
                Lifecycle.Send(this, "OnDestroy");
            }
            if ((object)go != null)
            {
                go.m_Components.Remove(this);
            }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            // A destroyed component still stores the new value here and sends no message, whereas
            // Unity throws a MissingReferenceException when a property of a destroyed object is
            // used.
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if ((object)m_GameObject != null && m_GameObject.activeInHierarchy && m_Awoken && !m_Destroyed)
                {
                    Lifecycle.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Behaviour b)
            {
                m_Enabled = b.m_Enabled;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }
}
