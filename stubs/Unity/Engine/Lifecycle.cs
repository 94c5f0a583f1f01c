// Stand-in for the Unity engine: the message calls (Awake, OnEnable, Start, Update...) made by reflection on method names.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                s_Methods[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls a message method if the object has one; an exception is logged, as Unity does, and does not stop the caller.</summary>
        internal static void Send(Object target, string name)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject))
            {
                return;
            }
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Awake(Component c)
        {
            if (c.m_Awoken || c.m_Destroyed)
            {
                return;
            }
            c.m_Awoken = true;
            Send(c, "Awake");
        }

        /// <summary>Runs Awake then OnEnable for a component whose GameObject is now active in the hierarchy.</summary>
        internal static void Activate(Component c)
        {
            Awake(c);
            if (!c.m_Destroyed && c is Behaviour b && b.m_Enabled && (object)c.m_GameObject != null && c.m_GameObject.activeInHierarchy)
            {
                Send(c, "OnEnable");
            }
        }

        internal static void Deactivate(Component c)
        {
            if (c.m_Awoken && !c.m_Destroyed && c is Behaviour b && b.m_Enabled)
            {
                Send(c, "OnDisable");
            }
        }
    }
}
