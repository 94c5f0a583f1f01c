/*
 * A developer IMGUI window for compiling spell programs against the current SpellSession. Toggle
 * opens it, seeds the text field from the session's program and frees the cursor, remembering the
 * previous lock and visibility for Close to restore. Draw is meant for the IMGUI pass each frame;
 * it renders the typed-program field, the preset list and a summary of the compiled plan, all read
 * from Plugin.Session at draw time. Typing reports whether the text field holds keyboard focus,
 * which is updated each time the field is drawn.
 */
using System.Text;
using UnityEngine;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnholyRites.Staves;

namespace UnholyRites.Dev
{
    /// <summary>
    /// In-game spell bench: a window for choosing a preset or typing a spell program and
    /// compiling it.
    /// </summary>
    internal sealed class SpellBenchPanel
    {
        private const int WindowId = 0x554E4832;
        private Rect _window = new Rect(560f, 24f, 520f, 600f);

        private Vector2 _listScroll;
        private Vector2 _summaryScroll;
        /// <summary>
        /// Cursor state captured when the window opens and restored by Close.
        /// </summary>
        private CursorLockMode _lockBefore;
        private bool _visibleBefore;

        private const string FieldName = "unholyrites.program";
        private string _typed = string.Empty;
        private bool _fieldFocused;

        /// <summary>
        /// A static cache shared by every panel. It is built on first use and never rebuilt.
        /// </summary>
        private static string _available;

        internal bool Visible { get; private set; }

        /// <summary>
        /// True only while the field owns the keyboard.
        /// </summary>
        internal bool Typing => Visible && _fieldFocused;

        internal void Toggle()
        {
            if (Visible)
            {
                Close();
                return;
            }

            Visible = true;

            SpellSession session = Plugin.Session;
            // Only an empty field is seeded, so text typed before closing survives a reopen.
            if (session != null && _typed.Length == 0)
            {
                _typed = session.CurrentProgram;
            }

            _lockBefore = Cursor.lockState;
            _visibleBefore = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal void Close()
        {
            // This guard keeps a second Close from restoring a stale cursor state.
            if (!Visible)
            {
                return;
            }

            Visible = false;
            _fieldFocused = false;
            // Dropping focus stops the hidden field from keeping the keyboard.
            GUI.FocusControl(null);

            Cursor.lockState = _lockBefore;
            Cursor.visible = _visibleBefore;
        }

        internal void Draw()
        {
            if (!Visible)
            {
                return;
            }

            // GUI.skin is shared with every other IMGUI drawer; the font is swapped only around
            // this window's function, which runs later in the GUI pass, and restored after.
            _window = GUILayout.Window(WindowId, _window, id =>
            {
                Font before = GUI.skin.font;
                Font ours = DevFont.Typeface();
                if (ours != null)
                {
                    GUI.skin.font = ours;
                }

                DrawWindow(id);
                GUI.skin.font = before;
            }, "Unholy Rites — 法术工作台");
        }

        private void DrawWindow(int id)
        {
            SpellSession session = Plugin.Session;
            if (session == null)
            {
                GUILayout.Label("会话还没建立。进到关卡里再打开。");
                // The top 20-pixel strip acts as the window's drag handle, even before a session
                // exists.
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
                return;
            }

            DrawProgramField(session);
            DrawList(session);
            DrawSummary(session);

            if (GUILayout.Button("关闭"))
            {
                Close();
            }

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        private void DrawProgramField(SpellSession session)
        {
            GUILayout.Label("自己写一个（用 > 或 , 分隔）");

            GUILayout.BeginHorizontal();

            // The name must be set immediately before TextField so that it attaches to this
            // control and the focus check below can find it.
            GUI.SetNextControlName(FieldName);
            _typed = GUILayout.TextField(_typed ?? string.Empty);

            // Recomputed every time the field is drawn; this is what Typing reads.
            _fieldFocused = GUI.GetNameOfFocusedControl() == FieldName;

            if (GUILayout.Button("编译", GUILayout.Width(60f)))
            {
                // Hands the raw typed text to the session to compile.
                session.SetProgram(_typed);
            }

            GUILayout.EndHorizontal();
            GUILayout.Label("可用：" + Available());
            GUILayout.Space(6f);
        }

        private static string Available()
        {
            if (_available != null)
            {
                return _available;
            }

            StringBuilder text = new StringBuilder();
            // Invalid keys are skipped and the rest are joined with ", "; valid keys a and b
            // around an invalid one give "a, b".
            for (int i = 0; i < SpellOrder.Count; i++)
            {
                SpellKey key = SpellOrder.KeyAt(i);
                if (!key.IsValid)
                {
                    continue;
                }

                if (text.Length > 0)
                {
                    text.Append(", ");
                }

                text.Append(key.Value);
            }

            _available = text.ToString();
            return _available;
        }

        private void DrawList(SpellSession session)
        {
            GUILayout.Label($"预设（{SpellPresets.All.Length} 个）");

            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(260f));

            int active = session.PresetIndex;

            for (int i = 0; i < SpellPresets.All.Length; i++)
            {
                SpellPresets.Preset preset = SpellPresets.All[i];
                bool isActive = i == active;

                GUILayout.BeginHorizontal();
                GUILayout.Label(isActive ? "▶" : " ", GUILayout.Width(16f));

                // Shown 1-based. Choosing a preset also copies its program into the field, so
                // Compile recompiles the same text.
                if (GUILayout.Button($"{i + 1}. {preset.Program}"))
                {
                    session.SelectPreset(i);
                    _typed = preset.Program;
                }

                GUILayout.EndHorizontal();

                // The blurb is shown for the active one only.
                if (isActive)
                {
                    GUILayout.Label("     " + SpellPresets.Describe(i));
                }
            }

            GUILayout.EndScrollView();
            GUILayout.Space(6f);
        }

        private void DrawSummary(SpellSession session)
        {
            CastPlan plan = session.Plan;
            ManaPool mana = session.Mana;

            // Nothing has been compiled yet, so the summary stops before reading mana.
            if (plan == null)
            {
                GUILayout.Label("还没有编译出任何东西。");
                return;
            }

            // Cost keeps at most one decimal (12.34 shows 12.3 and 12.0 shows 12), cast time keeps
            // at most two, and mana is rounded to whole numbers.
            GUILayout.Label(
                $"耗魔 {plan.TotalCost:0.#}    " +
                $"咏唱 {plan.CastTime:0.##}s    " +
                $"投射物 {plan.EmissionCount}    " +
                $"法力 {mana.Current:0}/{mana.Capacity:0}");

            // A held staff takes precedence over the bench's spell.
            if (HeldStaff.Equipped)
            {
                GUILayout.Label("手里有法杖 —— 法杖说了算，收起来才能用上面的按钮。");
            }

            _summaryScroll = GUILayout.BeginScrollView(_summaryScroll);
            GUILayout.Label(plan.Summary ?? string.Empty);
            GUILayout.EndScrollView();
        }
    }
}
