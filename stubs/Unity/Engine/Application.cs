// Stand-in for the Unity engine: Application, LayerMask, scenes and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23,
        Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30,
        SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37,
        Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42, Hungarian = 18,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>Settable by the host (stand-in); English by default.</summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() { }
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

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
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

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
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

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, false).ToArray();

        public static T Load<T>(string path) where T : Object => null;

        public static void UnloadUnusedAssets() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;

        public string name => m_Handle == 0 ? "" : SceneManager.s_Name;
        public bool isLoaded => m_Handle != 0;
        public int buildIndex => 0;
        public bool IsValid() => m_Handle != 0;
        public int handle => m_Handle;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (Object o in Object.Snapshot())
            {
                if (o is GameObject go && !go.m_Destroyed && (object)go.transform.parent == null)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public static class SceneManager
    {
        internal static string s_Name = "Main";

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene { m_Handle = 1 };

        /// <summary>Stand-in only: the host announces a loaded scene by name, raising sceneLoaded.</summary>
        public static void SimulateSceneLoaded(string name)
        {
            s_Name = name;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }

        /// <summary>Stand-in only: raises sceneUnloaded for the current scene.</summary>
        public static void SimulateSceneUnloaded() => sceneUnloaded?.Invoke(GetActiveScene());
    }
}
