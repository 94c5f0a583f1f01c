// Stand-in for the Unity engine: UnityEngine.Object, with the rule that a destroyed object equals null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    public class Object
    {
        private static int s_NextInstanceId;

        /// <summary>Every live object, in creation order (stand-in bookkeeping).</summary>
        internal static readonly List<Object> s_Live = new List<Object>();

        private readonly int m_InstanceID;
        internal bool m_Destroyed;
        private string m_Name = "";

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
            lock (s_Live)
            {
                s_Live.Add(this);
            }
        }

        public string name
        {
            get
            {
                if (this is Component c && (object)c.m_GameObject != null)
                {
                    return c.m_GameObject.m_NameRaw;
                }
                return m_Name;
            }
            set
            {
                if (this is Component c && (object)c.m_GameObject != null)
                {
                    c.m_GameObject.m_NameRaw = value ?? "";
                    return;
                }
                m_Name = value ?? "";
            }
        }

        internal string m_NameRaw
        {
            get => m_Name;
            set => m_Name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsAlive(Object o) => !o.m_Destroyed;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (rhsNull)
            {
                return !IsAlive(lhs);
            }
            if (lhsNull)
            {
                return !IsAlive(rhs);
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys at once (the stand-in does not wait for the end of the frame); a delay waits for PlayerLoop frames.</summary>
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            if (t > 0f)
            {
                PlayerLoop.ScheduleDestroy(obj, Time.time + t);
                return;
            }
            DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// The body is empty, so in this stub the target gets no special mark, unlike Unity, which
        /// keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    go.DestroyHierarchy();
                    break;
                case Transform _:
                    // Unity refuses to destroy a Transform on its own.
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    c.DestroyComponent();
                    break;
                case ScriptableObject so:
                    Lifecycle.Send(so, "OnDisable");
                    Lifecycle.Send(so, "OnDestroy");
                    obj.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            lock (s_Live)
            {
                s_Live.Remove(this);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloning.Clone(original, null, true, position, rotation);

        /// <summary>Copies the engine-side state that field copying does not reach (textures, meshes, materials).</summary>
        internal virtual void CopyNativeStateFrom(Object original)
        {
        }

        // ---- finding ----

        internal static List<Object> Snapshot()
        {
            lock (s_Live)
            {
                return new List<Object>(s_Live);
            }
        }

        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.m_Destroyed)
            {
                return false;
            }
            switch (o)
            {
                case GameObject go:
                    return includeInactive || go.activeInHierarchy;
                case Component c:
                    return (object)c.m_GameObject != null && (includeInactive || c.m_GameObject.activeInHierarchy);
                default:
                    return true;
            }
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool sceneOnly)
        {
            var result = new List<Object>();
            foreach (Object o in Snapshot())
            {
                if (type.IsInstanceOfType(o) && IsFindable(o, includeInactive) && (!sceneOnly || o is GameObject || o is Component))
                {
                    result.Add(o);
                }
            }
            return result;
        }

        private static T[] Cast<T>(List<Object> list) where T : Object
        {
            var arr = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                arr[i] = (T)list[i];
            }
            return arr;
        }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> all = FindAll(typeof(T), includeInactive, true);
            return all.Count > 0 ? (T)all[0] : null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Cast<T>(FindAll(typeof(T), false, true));
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Cast<T>(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true));
        /// <summary>
        /// This stub always returns the earliest-created live, active match, since FindAll keeps
        /// creation order; Unity does not promise which matching object comes back.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
    }
}
