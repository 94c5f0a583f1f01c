// Stand-in for the Unity engine: legacy Input, a held-key set that the host program fills.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        G = 103, H = 104, J = 106, K = 107, L = 108,
        P = 112,
    }

    /// <summary>Keys held, in a set that the host fills with the stand-in-only <see cref="SetKey"/>.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the host presses (true) or releases (false) a key.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) s_Held.Add(key);
            else s_Held.Remove(key);
        }
    }

    public enum CursorLockMode
    {
        None = 0,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>Settable by the host (stand-in); defaults to 1920x1080.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
