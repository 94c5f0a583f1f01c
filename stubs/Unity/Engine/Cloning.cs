// Stand-in for the Unity engine: Object.Instantiate, copying serialized fields the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldSpace, position, rotation);
                case Component c:
                    GameObject copy = CloneGameObject(c.gameObject, parent, worldSpace, position, rotation);
                    int index = c.gameObject.m_Components.IndexOf(c);
                    return copy.m_Components[index];
                default:
                    return CloneAsset(original);
            }
        }

        private static Object CloneAsset(Object original)
        {
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            clone.m_NameRaw = original.m_NameRaw + "(Clone)";
            clone.hideFlags = original.hideFlags;
            CopyFields(original, clone, null);
            clone.CopyNativeStateFrom(original);
            if (clone is ScriptableObject)
            {
                Lifecycle.Send(clone, "Awake");
                Lifecycle.Send(clone, "OnEnable");
            }
            return clone;
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = Build(original, map);
            root.m_NameRaw = original.m_NameRaw + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component oc)
                {
                    CopyFields(oc, pair.Value, map);
                    pair.Value.CopyNativeStateFrom(oc);
                }
            }
            Transform rt = root.transform;
            if ((object)parent != null)
            {
                rt.AttachRaw(parent);
                if (position.HasValue)
                {
                    rt.position = position.Value;
                    rt.rotation = rotation ?? Quaternion.identity;
                }
                else if (worldSpace)
                {
                    Transform ot = original.transform;
                    rt.position = ot.position;
                    rt.rotation = ot.rotation;
                }
            }
            else if (position.HasValue)
            {
                rt.localPosition = position.Value;
                rt.localRotation = rotation ?? Quaternion.identity;
            }
            if (root.activeInHierarchy)
            {
                root.PropagateActivation(true);
            }
            return root;
        }

        /// <summary>Makes the object tree and its components, without lifecycle calls, and fills the old-to-new map.</summary>
        private static GameObject Build(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.m_NameRaw);
            map[original] = go;
            go.layer = original.layer;
            go.tag = original.tag;
            go.m_ActiveSelf = original.m_ActiveSelf;
            go.hideFlags = original.hideFlags;
            Transform ot = original.transform;
            if (ot is RectTransform)
            {
                go.AddComponentInternal(typeof(RectTransform), false);
            }
            Transform nt = go.transform;
            nt.CopyPoseFrom(ot);
            map[ot] = nt;
            for (int i = 1; i < original.m_Components.Count; i++)
            {
                Component oc = original.m_Components[i];
                Component nc = go.AddComponentInternal(oc.GetType(), false, false);
                map[oc] = nc;
            }
            foreach (Transform child in ot.m_Children)
            {
                GameObject c = Build(child.m_GameObject, map);
                c.transform.AttachRaw(nt);
            }
            return go;
        }

        /// <summary>
        /// Every public or [SerializeField] field and every auto-property backing field counts
        /// here, whereas Unity serializes a backing field only when it is marked [field:
        /// SerializeField].
        /// </summary>
        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            if (typeof(Delegate).IsAssignableFrom(f.FieldType))
            {
                return false;
            }
            // Auto-property backing fields count as serialized: stand-ins often model the game's serialized fields as properties.
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)
                || f.Name.EndsWith(">k__BackingField", StringComparison.Ordinal);
        }

        private static readonly HashSet<Type> s_Bookkeeping = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Transform), typeof(RectTransform), typeof(GameObject),
            typeof(ScriptableObject), typeof(MonoBehaviour),
        };

        /// <summary>
        /// Copies serialized fields of script classes, and every field of the engine's own classes (their native
        /// state: collider sizes, renderer settings...), except the object bookkeeping.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                if (engine && s_Bookkeeping.Contains(t))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine ? !typeof(Delegate).IsAssignableFrom(f.FieldType) : IsSerialized(f))
                    {
                        f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a [Serializable] class type stays null in the clone, whereas Unity's
            // serializer, outside [SerializeReference], fills such a field with a new instance.
            if (value == null)
            {
                return null;
            }
            if (value is Object uo)
            {
                return map != null && map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            }
            Type t = value.GetType();
            // Past depth 10 the clone shares the original's nested object, whereas Unity's
            // serializer stops at its depth limit of 10 and carries no deeper values over.
            if (t.IsPrimitive || t.IsEnum || value is string || depth > 10)
            {
                return value;
            }
            if (value is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object item in src)
                {
                    copy.Add(CopyValue(item, map, depth + 1));
                }
                return copy;
            }
            // Dictionaries are deep-copied here, keys shared and values copied, whereas Unity's
            // serializer does not serialize Dictionary fields, so a Unity clone does not get the
            // original's entries.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var src = (IDictionary)value;
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in src)
                {
                    copy[e.Key] = CopyValue(e.Value, map, depth + 1);
                }
                return copy;
            }
            if (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false))
            {
                if (t.IsValueType && !HasReferences(t))
                {
                    return value;
                }
                object copy = t.IsValueType ? Activator.CreateInstance(t) : RuntimeHelpers.GetUninitializedObject(t);
                for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                {
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field of a nested struct or [Serializable] class is
                        // copied, private ones without [SerializeField] included, whereas Unity
                        // copies only the fields its serializer handles.
                        if (!f.IsStatic && !f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1));
                        }
                    }
                }
                return copy;
            }
            return value;
        }

        private static bool HasReferences(Type t)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.FieldType.IsValueType || (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != t && HasReferences(f.FieldType)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
