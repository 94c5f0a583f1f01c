// Stand-in for the Unity engine: GameObject, its components, activation and lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";
        private int m_Layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_NameRaw = name ?? "";
            AddComponentInternal(typeof(Transform), false);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform => m_Components.Count > 0 ? m_Components[0] as Transform : null;

        public int layer
        {
            get => m_Layer;
            // Any int is stored here, whereas Unity accepts only layers 0 to 31.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any tag name is stored here, whereas Unity throws when the tag is not defined in the
            // project's tag manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                {
                    return false;
                }
                for (Transform t = transform; (object)t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                PropagateActivation(now);
            }
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through this object and its children that follow this one's activity.</summary>
        internal void PropagateActivation(bool nowActive)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (nowActive)
                {
                    Lifecycle.Activate(c);
                }
                else
                {
                    Lifecycle.Deactivate(c);
                }
            }
            Transform tr = transform;
            if ((object)tr == null)
            {
                return;
            }
            foreach (Transform child in tr.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf)
                {
                    child.m_GameObject.PropagateActivation(nowActive);
                }
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; Awake and OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType) => AddComponentInternal(componentType, true);

        internal Component AddComponentInternal(Type componentType, bool runLifecycle, bool addRequired = true)
        {
            if (componentType == typeof(RectTransform) && m_Components.Count > 0 && !(m_Components[0] is RectTransform))
            {
                var rt = new RectTransform();
                rt.m_GameObject = this;
                rt.TakeOver((Transform)m_Components[0]);
                m_Components[0] = rt;
                return rt;
            }
            if (typeof(Transform).IsAssignableFrom(componentType) && m_Components.Count > 0)
            {
                return m_Components[0];
            }
            // Only the first type named by each RequireComponent attribute is added here, whereas
            // Unity's attribute can name up to three types and adds every one that is missing.
            foreach (RequireComponent req in addRequired ? componentType.GetCustomAttributes(typeof(RequireComponent), true) : Array.Empty<object>())
            {
                if (req.m_Type0 != null && (object)GetComponent(req.m_Type0) == null)
                {
                    AddComponentInternal(req.m_Type0, runLifecycle);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (runLifecycle && activeInHierarchy)
            {
                Lifecycle.Activate(c);
            }
            return c;
        }

        private static bool Live(Component c) => !c.m_Destroyed;

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && Live(c))
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && Live(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && Live(c))
                {
                    into.Add(c);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in transform.m_Children)
            {
                child.m_GameObject.CollectInChildren(type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0)
                {
                    return;
                }
            }
        }

        private List<Component> InParents(Type type, bool includeInactive, bool firstOnly)
        {
            var into = new List<Component>();
            for (Transform t = transform; (object)t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (type.IsInstanceOfType(c) && Live(c))
                    {
                        into.Add(c);
                        if (firstOnly)
                        {
                            return into;
                        }
                    }
                }
            }
            return into;
        }

        private static T[] CastAll<T>(List<Component> list)
        {
            var arr = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                arr[i] = (T)(object)list[i];
            }
            return arr;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var into = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, into, true);
            return into.Count > 0 ? (T)(object)into[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var into = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, into, false);
            return CastAll<T>(into);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            List<Component> into = InParents(typeof(T), includeInactive, true);
            return into.Count > 0 ? (T)(object)into[0] : default;
        }

        // ---- destruction ----

        internal void DestroyHierarchy()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                PropagateActivation(false);
            }
            DestroyTree();
            Transform tr = transform;
            if ((object)tr != null && (object)tr.m_Parent != null)
            {
                tr.m_Parent.m_Children.Remove(tr);
                tr.m_Parent = null;
            }
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.m_GameObject.DestroyTree();
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Awoken)
                {
                    Lifecycle.Send(c, "OnDestroy");
                }
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }
}
