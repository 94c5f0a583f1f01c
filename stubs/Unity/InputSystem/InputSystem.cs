// Stand-in for Unity's Input System package: keyboard keys and actions with host-settable state.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
    }

    public class ButtonControl : InputControl
    {
        private static readonly List<WeakReference<ButtonControl>> s_All = new List<WeakReference<ButtonControl>>();

        private bool m_Held;
        private bool m_WasHeld;
        private bool m_PressedEdge;
        private bool m_ReleasedEdge;

        public ButtonControl()
        {
            lock (s_All)
            {
                s_All.Add(new WeakReference<ButtonControl>(this));
            }
        }

        /// <summary>Stand-in only: the host presses (true) or releases (false) the control; edges show from the next frame.</summary>
        public void SetPressed(bool pressed) { m_Held = pressed; }

        internal static void BeginFrame()
        {
            lock (s_All)
            {
                for (int i = s_All.Count - 1; i >= 0; i--)
                {
                    if (!s_All[i].TryGetTarget(out ButtonControl b))
                    {
                        s_All.RemoveAt(i);
                        continue;
                    }
                    b.m_PressedEdge = b.m_Held && !b.m_WasHeld;
                    b.m_ReleasedEdge = !b.m_Held && b.m_WasHeld;
                    b.m_WasHeld = b.m_Held;
                }
            }
        }

        public bool isPressed => m_Held;
        public bool wasPressedThisFrame => m_PressedEdge;
        public bool wasReleasedThisFrame => m_ReleasedEdge;
        public float ReadValue() => m_Held ? 1f : 0f;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Escape = 60,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
    }

    public abstract class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        /// <summary>The current keyboard; the host may set it to null to simulate no keyboard (stand-in).</summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out KeyControl k))
                {
                    k = new KeyControl { keyCode = key };
                    m_Keys[key] = k;
                }
                return k;
            }
        }

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
    }

    /// <summary>An action whose state the host sets (stand-in): a pressed flag and a value.</summary>
    public class InputAction
    {
        private static readonly List<WeakReference<InputAction>> s_All = new List<WeakReference<InputAction>>();

        private bool m_Pressed;
        private bool m_WasPressed;
        private bool m_PressedEdge;
        private bool m_ReleasedEdge;
        private object m_Value;

        public InputAction() : this(null)
        {
        }

        public InputAction(string name)
        {
            this.name = name;
            lock (s_All)
            {
                s_All.Add(new WeakReference<InputAction>(this));
            }
        }

        public string name { get; }
        public bool enabled { get; private set; } = true;

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }

        /// <summary>Stand-in only: the host presses or releases the action's button.</summary>
        public void SetPressed(bool pressed) { m_Pressed = pressed; }

        /// <summary>Stand-in only: the host sets the value ReadValue hands back (e.g. a Vector2 for movement).</summary>
        public void SetValue<TValue>(TValue value) where TValue : struct { m_Value = value; }

        internal static void BeginFrame()
        {
            lock (s_All)
            {
                for (int i = s_All.Count - 1; i >= 0; i--)
                {
                    if (!s_All[i].TryGetTarget(out InputAction a))
                    {
                        s_All.RemoveAt(i);
                        continue;
                    }
                    a.m_PressedEdge = a.m_Pressed && !a.m_WasPressed;
                    a.m_ReleasedEdge = !a.m_Pressed && a.m_WasPressed;
                    a.m_WasPressed = a.m_Pressed;
                }
            }
        }

        public bool IsPressed() => enabled && m_Pressed;
        public bool WasPressedThisFrame() => enabled && m_PressedEdge;
        public bool WasReleasedThisFrame() => enabled && m_ReleasedEdge;
        public bool triggered => WasPressedThisFrame();

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled)
            {
                return default;
            }
            if (m_Value is TValue v)
            {
                return v;
            }
            if (typeof(TValue) == typeof(float))
            {
                return (TValue)(object)(m_Pressed ? 1f : 0f);
            }
            return default;
        }
    }
}
