// Stand-in for the Unity engine: asset bundles. The bundle file format is not read; the host registers a bundle's contents for a path.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, Object[]> s_Registered = new Dictionary<string, Object[]>(StringComparer.OrdinalIgnoreCase);
        private Object[] m_Assets = Array.Empty<Object>();

        /// <summary>The bundle registered for the path; null (as the engine gives for a missing or unreadable file) otherwise.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !s_Registered.TryGetValue(Path.GetFullPath(path), out Object[] assets))
            {
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path), m_Assets = assets };
        }

        private static bool NameMatches(Object asset, string name)
        {
            if ((object)asset == null || name == null)
            {
                return false;
            }
            string file = Path.GetFileNameWithoutExtension(name);
            return string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(asset.name, file, StringComparison.OrdinalIgnoreCase);
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object a in m_Assets)
            {
                if (a is T t && NameMatches(a, name))
                {
                    return t;
                }
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object a in m_Assets)
            {
                if (a is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            var names = new string[m_Assets.Length];
            for (int i = 0; i < m_Assets.Length; i++)
            {
                names[i] = ((object)m_Assets[i] != null ? m_Assets[i].name : "").ToLowerInvariant();
            }
            return names;
        }
    }
}
