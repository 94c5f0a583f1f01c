/*
 * Draws a draggable IMGUI window that steps through the sounds SoundCatalog lists, plays the one
 * under its cursor with the current SoundTweaks applied, and copies descriptions of it to the
 * clipboard. Toggle and Close bracket the window's life: Toggle saves the cursor lock and
 * visibility when opening, and Close puts them back. Draw is meant to run in an OnGUI pass. It
 * first lets Sustain retrigger the sound, then lays out the window, and DrawWindow starts fresh
 * tweaks whenever the catalog cursor has moved. Sustain and DrawWindow share _tweakedIndex, so
 * retriggering resumes only after the window has taken up the current sound.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnholyRites.Combat;
using UnityEngine;

namespace UnholyRites.Dev {

  /// <summary>
  /// A workbench for listening to Sonity sounds one at a time.
  /// </summary>
  internal sealed class SoundBrowserPanel {

    private const int WindowId = 0x554E4831;

    /// <summary>
    /// Titles are looked up by the integer value of KnobGroup, so their order must match that
    /// enum's order. DrawKnobs walks the groups by this array's length.
    /// </summary>
    private static readonly string[] GroupNames = { "音色", "音量与空间", "包络", "其他" };

    private Rect _window = new Rect(24f, 24f, 500f, 560f);
    private Vector2 _scroll;
    private SoundTweaks _tweaks = new SoundTweaks();
    /// <summary>
    /// Catalog index that the current _tweaks belong to. Starting at int.MinValue means the first
    /// DrawWindow sees a cursor that differs from it and starts a fresh SoundTweaks.
    /// </summary>
    private int _tweakedIndex = int.MinValue;
    /// <summary>
    /// Fold state per group, in GroupNames order. The first two groups start open.
    /// </summary>
    private readonly bool[] _expanded = { true, true, false, false };
    private bool _sustain;
    /// <summary>
    /// Unscaled time after which Sustain may play again. Zero means at once, and float.MaxValue
    /// means not again, which is used for looping sounds.
    /// </summary>
    private float _nextRetrigger;
    private readonly List<string> _shortlist = new List<string>();
    /// <summary>
    /// Cursor state captured by Toggle on opening and restored by Close.
    /// </summary>
    private CursorLockMode _lockBefore;
    private bool _visibleBefore;

    internal bool Visible { get; private set; }

    internal void Toggle() {
      if (Visible) Close(); else {
        // Opening is refused while the catalog is not ready. In that case Visible stays false and
        // the cursor is left untouched.
        if (!SoundCatalog.Ready()) return;
        Visible = true;
        // The state is captured before unlocking, so Close can restore exactly what was set
        // before.
        _lockBefore = Cursor.lockState;
        _visibleBefore = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
      }
    }

    internal void Close() {
      // Without this guard, a second Close would stop played sounds again and re-apply the saved
      // cursor state.
      if (!Visible) return;
      Visible = false;
      _sustain = false;
      SoundCatalog.StopAllPlayed();
      Cursor.lockState = _lockBefore;
      Cursor.visible = _visibleBefore;
    }

    internal void Draw() {
      if (!Visible) return;
      // Because of its time gate, Sustain plays at most once per due time, even though Draw can
      // run several times a frame.
      Sustain();
      // The window function runs later in the GUI pass, so the typeface is swapped in around it there.
      _window = GUILayout.Window(WindowId, _window, id => {
        Font before = GUI.skin.font;
        Font typeface = DevFont.Typeface();
        if (typeface != null) GUI.skin.font = typeface;
        DrawWindow(id);
        // The previous font is restored so that GUI drawn later is not affected.
        GUI.skin.font = before;
      }, "Unholy Rites — 音效工作台");
    }

    private void Sustain() {
      if (!_sustain) return;
      if (Time.unscaledTime < _nextRetrigger) return;
      int index = SoundCatalog.Cursor;
      // A sound the window has not yet taken up is left to it, which clears the tweaks and plays it afresh.
      if (index != _tweakedIndex) return;
      float length; bool loops; string path, asset;
      // Only length and loops are used here, to schedule the next play.
      SoundCatalog.TryDescribe(index, out path, out asset, out length, out loops);
      SoundCatalog.PlayAt(index, _tweaks.Build());
      // Example: a 0.08 s one-shot is replayed every 0.15 s and a 2 s one every 2 s. A looping
      // sound is played once and left running until _nextRetrigger is zeroed again.
      _nextRetrigger = loops ? float.MaxValue : Time.unscaledTime + Mathf.Max(length, 0.15f);
    }

    private void DrawWindow(int id) {
      int index = SoundCatalog.Cursor;
      // A cursor move, from the transport buttons or elsewhere, drops all tweaks and rearms
      // Sustain by zeroing _nextRetrigger.
      if (index != _tweakedIndex) { _tweakedIndex = index; _tweaks = new SoundTweaks(); _nextRetrigger = 0f; }
      string path; string asset; float length; bool loops;
      // If the catalog cannot describe the cursor, only a notice is shown, and the window can
      // still be dragged.
      if (!SoundCatalog.TryDescribe(index, out path, out asset, out length, out loops)) {
        GUILayout.Label("目录还没建好。进到关卡里再打开。");
        // The drag rectangle spans the top 20 pixels at any width, which is the title strip.
        GUI.DragWindow(new Rect(0, 0, 10000, 20));
        return;
      }
      DrawHeader(index, path, asset, length, loops);
      DrawTransport();
      // Only the knob list scrolls. The header, transport and clipboard rows stay in place.
      _scroll = GUILayout.BeginScrollView(_scroll);
      DrawKnobs();
      GUILayout.EndScrollView();
      DrawClipboard(index, path, asset, length, loops);
      GUI.DragWindow(new Rect(0, 0, 10000, 20));
    }

    private void DrawHeader(int index, string path, string asset, float length, bool loops) {
      // Shows the index over the last index, e.g. "#3 / 41" in a catalog of 42 sounds.
      GUILayout.Label("#" + index + " / " + (SoundCatalog.Count - 1) + "    " + path);
      GUILayout.Label(asset + "    " + length.ToString("0.00") + "s    " + (loops ? "循环" : "单发"));
    }

    private void DrawTransport() {
      GUILayout.BeginHorizontal();
      if (GUILayout.Button("◀ 上一个", GUILayout.Width(90))) SoundCatalog.Move(-1);
      if (GUILayout.Button("▶ 播放", GUILayout.Width(90))) SoundCatalog.PlayAt(SoundCatalog.Cursor, _tweaks.Build());
      // Stop also ends sustain, because otherwise Sustain would replay the sound at its next due
      // time.
      if (GUILayout.Button(new GUIContent("■ 停止", "停掉这个工作台播过的所有声音，不只是当前这个。"), GUILayout.Width(70))) { _sustain = false; SoundCatalog.StopAllPlayed(); }
      if (GUILayout.Button("下一个 ▶", GUILayout.Width(90))) SoundCatalog.Move(1);
      GUILayout.EndHorizontal();

      GUILayout.BeginHorizontal();
      bool on = GUILayout.Toggle(_sustain, new GUIContent("  持续播放", "循环音会一直响；单发音会按自己的长度反复触发 —— Sonity 没有循环参数，循环是烧在资源里的。"));
      // Turning sustain on zeroes _nextRetrigger so that the next Draw plays the sound at once.
      // Turning it off stops everything the workbench played.
      if (on != _sustain) { _sustain = on; _nextRetrigger = 0f; if (!on) SoundCatalog.StopAllPlayed(); }
      if (GUILayout.Button(new GUIContent("静音全场", "停掉游戏里当前所有声音，用来在安静的环境下判断一个音效。自带循环的东西会自己再响起来。"), GUILayout.Width(90))) SoundCatalog.SilenceGame();
      GUILayout.FlexibleSpace();
      bool oldEnabled = GUI.enabled;
      // The reset button is greyed out while every knob sits at its default, and a click is
      // ignored in that state too.
      GUI.enabled = _tweaks.AnyChanged();
      if (GUILayout.Button("重置全部", GUILayout.Width(90)) && _tweaks.AnyChanged()) _tweaks.ResetAll();
      GUI.enabled = oldEnabled;
      GUILayout.EndHorizontal();
    }

    private void DrawKnobs() {
      for (int group = 0; group < GroupNames.Length; group++) {
        int changed = CountChanged((KnobGroup)group);
        GUILayout.BeginHorizontal();
        // The toggle uses the label style, so it appears as a foldable heading with an arrow.
        _expanded[group] = GUILayout.Toggle(_expanded[group], "  " + (_expanded[group] ? "▼" : "▶") + " " + GroupNames[group], GUI.skin.label, GUILayout.Width(160));
        GUILayout.Label(changed > 0 ? "已改 " + changed : string.Empty, GUILayout.Width(80));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        if (_expanded[group]) {
          for (int i = 0; i < SoundTweaks.Knobs.Length; i++) {
            // Within a group, knobs appear in Knobs array order.
            if ((int)SoundTweaks.Knobs[i].Group == group) DrawKnob(i);
          }
          GUILayout.Space(6f);
        }
      }
    }

    private void DrawKnob(int knob) {
      SoundTweaks.Knob description = SoundTweaks.Knobs[knob];
      bool changed = _tweaks.IsChanged(knob);
      GUILayout.BeginHorizontal();
      GUILayout.Label(new GUIContent((changed ? "● " : "   ") + description.Label, description.Help), GUILayout.Width(110));
      if (description.Kind == KnobKind.Bool) {
        // Bool knobs are stored as 1 or 0 and read as on above 0.5.
        bool on = GUILayout.Toggle(_tweaks[knob] > 0.5f, string.Empty, GUILayout.Width(200));
        _tweaks[knob] = on ? 1f : 0f;
      } else {
        float shown = GUILayout.HorizontalSlider(_tweaks[knob], description.Min, description.Max, GUILayout.Width(200));
        // Int knobs are rounded on every draw, so the slider snaps to whole numbers, e.g. 7.6
        // becomes 8.
        _tweaks[knob] = description.Kind == KnobKind.Int ? Mathf.Round(shown) : shown;
      }
      GUILayout.Label(_tweaks.Format(knob), GUILayout.Width(70));
      bool oldEnabled = GUI.enabled;
      GUI.enabled = changed;
      // Same pattern as the reset-all button: the button is disabled, and a click is ignored,
      // while the knob is unchanged.
      if (GUILayout.Button("↺", GUILayout.Width(26)) && changed) _tweaks.Reset(knob);
      GUI.enabled = oldEnabled;
      GUILayout.EndHorizontal();
    }

    private int CountChanged(KnobGroup group) {
      int count = 0;
      for (int i = 0; i < SoundTweaks.Knobs.Length; i++) {
        if (SoundTweaks.Knobs[i].Group == group && _tweaks.IsChanged(i)) count++;
      }
      return count;
    }

    private void DrawClipboard(int index, string path, string asset, float length, bool loops) {
      GUILayout.Space(4f);
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(new GUIContent("复制原版", "把这个音效未经改动的信息放到剪贴板。"))) Copy(Line(index, path, asset, length, loops, false));
      if (GUILayout.Button(new GUIContent("复制含调整", "把这个音效的信息连同你改过的每一项放到剪贴板。"))) Copy(Line(index, path, asset, length, loops, true));
      GUILayout.EndHorizontal();
      GUILayout.BeginHorizontal();
      // Adds the tweaked line as it stands at the moment of adding, and later tweaks do not alter
      // it. The button shows how many lines are held.
      if (GUILayout.Button("加入清单 (" + _shortlist.Count + ")")) _shortlist.Add(Line(index, path, asset, length, loops, true));
      // Lines are joined with newlines. An empty shortlist copies an empty string.
      if (GUILayout.Button("复制清单")) Copy(string.Join("\n", _shortlist.ToArray()));
      if (GUILayout.Button("清空", GUILayout.Width(60))) _shortlist.Clear();
      GUILayout.EndHorizontal();
    }

    private string Line(int index, string path, string asset, float length, bool loops, bool withTweaks) {
      var sb = new StringBuilder();
      // Example output: "#12  path  asset  1.50s  one-shot", with two spaces between fields.
      sb.Append('#').Append(index).Append("  ").Append(path).Append("  ").Append(asset)
        .Append("  ").Append(length.ToString("0.00")).Append('s').Append("  ").Append(loops ? "loop" : "one-shot");
      if (!withTweaks) return sb.ToString();
      string changes = _tweaks.Describe();
      if (changes.Length > 0) sb.Append("  |  ").Append(changes);
      // The sustain mark is added only to the tweaked form, even when no knob changed.
      if (_sustain) sb.Append("  |  持续");
      return sb.ToString();
    }

    private static void Copy(string text) {
      try {
        // Null text is copied as an empty string. Any exception from the clipboard is logged as a
        // warning instead of leaving the GUI pass.
        GUIUtility.systemCopyBuffer = text ?? string.Empty;
        Plugin.Log.LogInfo("Copied to clipboard:\n" + text);
      } catch (Exception ex) { Plugin.Log.LogWarning("Could not reach the clipboard: " + ex.Message); }
    }
  }
}
