// Stand-in for the Unity engine: Application, LayerMask and Resources.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        ChineseSimplified = 40, ChineseTraditional = 41,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>Settable by the host (stand-in); English by default.</summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    public struct LayerMask
    {
        private int m_Mask;

        private static readonly string[] s_Names = CreateNames();

        private static string[] CreateNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        /// <summary>Stand-in only: the host names a layer (Unity reads these from the project settings).</summary>
        public static void SetLayerName(int layer, string name) { s_Names[layer] = name; }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }
        /// <summary>
        /// Unlike Unity, only int to mask converts implicitly here; a mask gives its int only
        /// through value.
        /// </summary>
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, scene objects and assets alike, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<Object> all = Object.FindAll(typeof(T), true, false);
            var arr = new T[all.Count];
            for (int i = 0; i < all.Count; i++)
            {
                arr[i] = (T)all[i];
            }
            return arr;
        }
    }
}
