// Stand-in for the Unity engine: asset bundles. A bundle file here is a plain text listing of the assets it holds, one a
// line: "Mesh NAME", "Texture2D NAME" or "Material NAME SHADER". Each listed asset is made blank.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private Object[] m_Assets = Array.Empty<Object>();

        /// <summary>
        /// The bundle in the file: a mesh as a plain unit box, a texture of one white pixel, a material with the shader
        /// of the listed name. Null, as the engine gives, for a missing or unreadable file.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return null;
            }
            var assets = new List<Object>();
            foreach (string line in lines)
            {
                string[] p = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    continue;
                }
                Object asset = p[0] == "Mesh" && p.Length == 2 ? Box()
                    : p[0] == "Texture2D" && p.Length == 2 ? Blank()
                    : p[0] == "Material" && p.Length == 3 ? new Material(Shader.Find(p[2]))
                    : null;
                if ((object)asset == null)
                {
                    return null;
                }
                asset.name = p[1];
                assets.Add(asset);
            }
            return new AssetBundle { name = Path.GetFileName(path), m_Assets = assets.ToArray() };
        }

        private static Mesh Box()
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
            }
            var mesh = new Mesh { vertices = corners };
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return mesh;
        }

        private static Texture2D Blank()
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, Color.white);
            return texture;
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
