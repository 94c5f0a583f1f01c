// Stand-in for the Unity engine: IMGUI. Nothing is drawn; controls hand back the value they were given, or what the host clicked, typed, slid or toggled.
using System;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        private static GUISkin s_Skin;
        private static string s_NextControlName;
        private static string s_Focused = "";
        private static string s_Click;
        private static string s_Typed;
        private static string s_Slid;
        private static float s_SlideTo;
        private static string s_Toggled;
        private static string s_Label = "";

        public static GUISkin skin
        {
            get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>());
            set => s_Skin = value;
        }

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        internal static void BeginOnGUI()
        {
            enabled = true;
            changed = false;
        }

        /// <summary>A click or typing lasts one OnGUI pass: what no control took is lost.</summary>
        internal static void EndOnGUI()
        {
            s_Click = null;
            s_Typed = null;
            s_Slid = null;
            s_Toggled = null;
        }

        /// <summary>Stand-in only: the host clicks the button showing this text in the next OnGUI pass.</summary>
        public static void Click(string text) { s_Click = text; }

        /// <summary>Stand-in only: the host clicks into the next text field drawn and types this over its text.</summary>
        public static void Type(string text) { s_Typed = text; }

        /// <summary>Stand-in only: the host drags the slider beside the label TEXT to this value in the next OnGUI pass.</summary>
        public static void Slide(string text, float value) { s_Slid = text; s_SlideTo = value; }

        /// <summary>Stand-in only: the host clicks the toggle showing TEXT, or the one beside the label TEXT, in the next OnGUI pass.</summary>
        public static void Toggle(string text) { s_Toggled = text; }

        /// <summary>A control is known by its text, or else by the label drawn before it, without the marks that show its state.</summary>
        private static bool Names(string wanted, string text)
        {
            string shown = string.IsNullOrWhiteSpace(text) ? s_Label : text;
            return wanted != null && shown.TrimStart(' ', '●', '▼', '▶').Trim() == wanted;
        }

        internal static void Labelled(string text) { s_Label = text ?? ""; }

        internal static float TakeSlide(float value, float left, float right)
        {
            if (!Names(s_Slid, null)) return value;
            s_Slid = null;
            changed = true;
            return Mathf.Clamp(s_SlideTo, Mathf.Min(left, right), Mathf.Max(left, right));
        }

        internal static bool TakeToggle(bool value, string text)
        {
            if (!Names(s_Toggled, text)) return value;
            s_Toggled = null;
            changed = true;
            return !value;
        }

        /// <summary>The next text field takes the typing, and with it the keyboard focus.</summary>
        internal static string TakeTyped(string text)
        {
            string name = s_NextControlName;
            s_NextControlName = null;
            if (s_Typed == null) return text;
            text = s_Typed;
            s_Typed = null;
            s_Focused = name ?? "";
            changed = true;
            return text;
        }

        internal static bool TakeClick(string text)
        {
            if (s_Click == null || s_Click != text) return false;
            s_Click = null;
            return true;
        }

        public delegate void WindowFunction(int id);
        public static void DragWindow(Rect position) { }

        public static void SetNextControlName(string name) { s_NextControlName = name; }
        public static string GetNameOfFocusedControl() => s_Focused;
        public static void FocusControl(string name) { s_Focused = name ?? ""; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        /// <summary>Runs the window's drawing function once, as the engine would, and keeps its rectangle.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            func?.Invoke(id);
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Labelled(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Labelled(content.text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.TakeClick(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.TakeClick(content.text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.TakeToggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakeToggle(value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.TakeToggle(value, content.text);

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TakeTyped(text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.TakeSlide(value, leftValue, rightValue);
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
