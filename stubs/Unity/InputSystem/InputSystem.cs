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
                    b.m_WasHeld = b.m_Held;
                }
            }
        }

        public bool isPressed => m_Held;
        public bool wasPressedThisFrame => m_PressedEdge;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public enum Key
    {
        G = 21, H = 22, J = 24, K = 25, L = 26,
        P = 30,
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
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl pKey => this[Key.P];
    }

    /// <summary>An action whose state the host sets (stand-in): a pressed flag, or a value such as a stick's direction.</summary>
    public class InputAction
    {
        private bool m_Pressed;
        private object m_Value;

        public InputAction(string name)
        {
            this.name = name;
        }

        public string name { get; }
        public bool enabled { get; private set; } = true;

        /// <summary>Stand-in only: the host presses or releases the action's button.</summary>
        public void SetPressed(bool pressed) { m_Pressed = pressed; }

        /// <summary>Stand-in only: the host sets the action's value, e.g. a stick's direction.</summary>
        public void SetValue<TValue>(TValue value) where TValue : struct { m_Value = value; }

        public bool IsPressed() => enabled && m_Pressed;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled)
            {
                return default;
            }
            if (m_Value is TValue value)
            {
                return value;
            }
            if (typeof(TValue) == typeof(float))
            {
                return (TValue)(object)(m_Pressed ? 1f : 0f);
            }
            return default;
        }
    }
}
