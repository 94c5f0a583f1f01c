/*
 * Holds one value for each entry of the static Knobs table, where each entry describes a Sonity
 * playback setting with its slider range, kind, group and default. A value counts as changed when
 * it differs from its knob's default by more than 0.0001. The panel reads and writes values
 * through the indexer and resets them one at a time or all together. It calls Build to get the
 * parameters for playing, Format to show one value, and Describe to list every changed value as
 * text. The private index constants tie Build to the table's order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnholyRites.Dev {

  /// <summary>
  /// Float knobs keep the slider value as it is, Int knobs are rounded by the panel, and Bool knobs
  /// are stored as 0 or 1.
  /// </summary>
  internal enum KnobKind { Float, Int, Bool }
  /// <summary>
  /// The panel looks up its group titles by this enum's integer value, so the order must stay
  /// aligned with them.
  /// </summary>
  internal enum KnobGroup { Timbre, Level, Envelope, Other }

  /// <summary>
  /// The Sonity settings the workbench exposes, each with the range its slider spans and the
  /// value that counts as unchanged.
  /// </summary>
  internal sealed class SoundTweaks {

    /// <summary>
    /// Indices into Knobs, used by Build, so they must follow the array order below.
    /// </summary>
    private const int Pitch = 0;
    /// <summary>
    /// Example: Volume is 4 because the four Timbre entries come first. Inserting an entry shifts
    /// every later constant.
    /// </summary>
    private const int Reverse = 1;
    private const int Distortion = 2;
    private const int StartPosition = 3;
    private const int Volume = 4;
    private const int Distance = 5;
    private const int Increase2D = 6;
    private const int Force2D = 7;
    private const int Pan = 8;
    private const int ReverbMix = 9;
    private const int Delay = 10;
    private const int FadeIn = 11;
    private const int FadeInShape = 12;
    private const int FadeOut = 13;
    private const int FadeOutShape = 14;
    private const int Intensity = 15;
    private const int Polyphony = 16;
    private const int BypassReverb = 17;
    private const int BypassListener = 18;
    private const int BypassVoice = 19;

    /// <summary>
    /// Immutable description of one knob. Default is what ResetAll writes and what IsChanged
    /// compares against, and Min and Max bound the slider.
    /// </summary>
    internal readonly struct Knob {
      internal Knob(string label, string unit, KnobKind kind, KnobGroup group, float min, float max, float fallback, string help) {
        Label = label; Unit = unit; Kind = kind; Group = group;
        Min = min; Max = max; Default = fallback; Help = help;
      }
      internal string Label { get; }
      internal string Unit { get; }
      internal KnobKind Kind { get; }
      internal KnobGroup Group { get; }
      internal float Min { get; }
      internal float Max { get; }
      internal float Default { get; }
      internal string Help { get; }
    }

    /// <summary>
    /// Most defaults are 0. Distance and Intensity default to 1, so they count as changed, and
    /// reach Build, only when moved away from 1.
    /// </summary>
    internal static readonly Knob[] Knobs = {
      new Knob("音高",        "st", KnobKind.Float, KnobGroup.Timbre,   -24f, 24f, 0f, "半音。往下调是让一个声音变「重」的主要手段 —— 陨石和飞镖可以是同一段录音。"),
      new Knob("倒放",        "",   KnobKind.Bool,  KnobGroup.Timbre,   0f,   1f,  0f, "倒过来播。撞击音倒放通常就是很好的「蓄力」声，咏唱值得试。"),
      new Knob("失真",        "",   KnobKind.Float, KnobGroup.Timbre,   0f,   1f,  0f, "加脏。少量失真能让干净的音效变得像被诅咒过。"),
      new Knob("起始位置",    "",   KnobKind.Float, KnobGroup.Timbre,   0f,   1f,  0f, "从中间开始播，用来跳过慢起音头，让声音更「顶」。"),

      new Knob("音量",        "dB", KnobKind.Float, KnobGroup.Level,   -40f, 20f, 0f, "分贝。单独调它最弱 —— 小声音放大声还是小声音。"),
      new Knob("传播距离",    "x",  KnobKind.Float, KnobGroup.Level,   0.1f, 8f,  1f, "可听半径的倍数。这个是混音伪造不出来的：决定隔一个房间听不听得见。"),
      new Knob("2D 化",       "",   KnobKind.Float, KnobGroup.Level,   0f,   1f,  0f, "越高越不受方位影响、越贴在耳边。自己施法的声音适合偏高。"),
      new Knob("强制 2D",     "",   KnobKind.Bool,  KnobGroup.Level,   0f,   1f,  0f, "完全不定位。"),
      new Knob("声像",        "",   KnobKind.Float, KnobGroup.Level,   -1f,  1f,  0f, "左右。对定位音基本没用，列出来是为了完整。"),
      new Knob("混响量",      "dB", KnobKind.Float, KnobGroup.Level,   -40f, 20f, 0f, "送进场景混响的量。调高会让声音听起来发生在更大的空间里。"),

      new Knob("延迟",        "s",  KnobKind.Float, KnobGroup.Envelope, 0f,   5f,  0f, "推迟多久才响。"),
      new Knob("淡入",        "s",  KnobKind.Float, KnobGroup.Envelope, 0f,   10f, 0f, "持续音要不突兀地起来，靠这个。"),
      new Knob("淡入曲线",    "",   KnobKind.Float, KnobGroup.Envelope,-1f,   1f,  0f, "淡入是先快后慢还是反过来。"),
      new Knob("淡出",        "s",  KnobKind.Float, KnobGroup.Envelope, 0f,   10f, 0f, "法阵熄灭时该收多久。"),
      new Knob("淡出曲线",    "",   KnobKind.Float, KnobGroup.Envelope,-1f,   1f,  0f, "淡出是先快后慢还是反过来。"),

      new Knob("强度",        "",   KnobKind.Float, KnobGroup.Other,    0f,   1f,  1f, "Sonity 自己的强度输入。只有在该音效作者写了强度曲线时才有效果。"),
      new Knob("复音上限",    "",   KnobKind.Int,   KnobGroup.Other,    0f,   32f, 0f, "同时最多几个。0 = 用音效自带的设置。齐射会不会糊成一团由它决定。"),
      new Knob("跳过混响区",  "",   KnobKind.Bool,  KnobGroup.Other,    0f,   1f,  0f, "无视场景混响。"),
      new Knob("跳过监听器效果", "", KnobKind.Bool, KnobGroup.Other,    0f,   1f,  0f, ""),
      new Knob("跳过语音效果","",   KnobKind.Bool,  KnobGroup.Other,    0f,   1f,  0f, ""),
    };

    /// <summary>
    /// Parallel to Knobs, with one slot per entry.
    /// </summary>
    private readonly float[] _values = new float[Knobs.Length];

    /// <summary>
    /// Starting from defaults means a new instance has nothing changed, so its Build returns null.
    /// </summary>
    internal SoundTweaks() { ResetAll(); }

    /// <summary>
    /// No clamping or rounding happens here; values are stored exactly as given.
    /// </summary>
    internal float this[int knob] { get { return _values[knob]; } set { _values[knob] = value; } }

    /// <summary>
    /// Example: a value 0.00005 away from its default counts as unchanged, while 0.001 away counts
    /// as changed.
    /// </summary>
    internal bool IsChanged(int knob) { return Math.Abs(_values[knob] - Knobs[knob].Default) > 0.0001f; }

    internal bool AnyChanged() {
      for (int i = 0; i < _values.Length; i++) if (IsChanged(i)) return true;
      return false;
    }

    internal void Reset(int knob) { _values[knob] = Knobs[knob].Default; }

    internal void ResetAll() { for (int i = 0; i < _values.Length; i++) _values[i] = Knobs[i].Default; }

    /// <summary>
    /// null when no knob has been changed, so an untouched sound plays with its own settings.
    /// Only changed knobs are passed to Sonity.
    /// </summary>
    internal Sonity.Internal.SoundParameterInternals[] Build() {
      // This check comes first, so no list is allocated for an untouched sound.
      if (!AnyChanged()) return null;
      var list = new List<Sonity.Internal.SoundParameterInternals>();
      if (IsChanged(Pitch)) list.Add(new Sonity.SoundParameterPitchSemitone(_values[Pitch], Sonity.UpdateMode.UpdatePlaying));
      // A reversed sound without a start position of its own starts from the end of the clip.
      bool reversed = IsChanged(Reverse) && _values[Reverse] > 0.5f;
      // For this Bool knob, "changed" means switched on, since its default is off.
      if (IsChanged(Reverse)) list.Add(new Sonity.SoundParameterReverse(_values[Reverse] > 0.5f, Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(Distortion)) list.Add(new Sonity.SoundParameterDistortionIncrease(_values[Distortion], Sonity.UpdateMode.UpdatePlaying));
      // An explicit start position takes precedence: reversed with a start of 0.3 sends 0.3, and
      // reversed without one sends 1.
      if (IsChanged(StartPosition)) list.Add(new Sonity.SoundParameterStartPosition(_values[StartPosition]));
      else if (reversed) list.Add(new Sonity.SoundParameterStartPosition(1f));
      if (IsChanged(Volume)) list.Add(new Sonity.SoundParameterVolumeDecibel(_values[Volume], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(Distance)) list.Add(new Sonity.SoundParameterDistanceScale(_values[Distance]));
      if (IsChanged(Increase2D)) list.Add(new Sonity.SoundParameterIncrease2D(_values[Increase2D], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(Force2D)) list.Add(new Sonity.SoundParameterForce2D(_values[Force2D] > 0.5f));
      if (IsChanged(Pan)) list.Add(new Sonity.SoundParameterStereoPan(_values[Pan], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(ReverbMix)) list.Add(new Sonity.SoundParameterReverbZoneMixDecibel(_values[ReverbMix], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(Delay)) list.Add(new Sonity.SoundParameterDelay(_values[Delay]));
      if (IsChanged(FadeIn)) list.Add(new Sonity.SoundParameterFadeInLength(_values[FadeIn], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(FadeInShape)) list.Add(new Sonity.SoundParameterFadeInShape(_values[FadeInShape], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(FadeOut)) list.Add(new Sonity.SoundParameterFadeOutLength(_values[FadeOut], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(FadeOutShape)) list.Add(new Sonity.SoundParameterFadeOutShape(_values[FadeOutShape], Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(Intensity)) list.Add(new Sonity.SoundParameterIntensity(_values[Intensity], Sonity.UpdateMode.UpdatePlaying));
      // A value of 0 means the sound's own setting, so polyphony is sent only at 1 or above. The
      // value is cast to int, and the panel's rounding keeps it whole.
      if (IsChanged(Polyphony) && _values[Polyphony] >= 1f) list.Add(new Sonity.SoundParameterPolyphony((int)_values[Polyphony]));
      if (IsChanged(BypassReverb)) list.Add(new Sonity.SoundParameterBypassReverbZones(_values[BypassReverb] > 0.5f, Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(BypassListener)) list.Add(new Sonity.SoundParameterBypassListenerEffects(_values[BypassListener] > 0.5f, Sonity.UpdateMode.UpdatePlaying));
      if (IsChanged(BypassVoice)) list.Add(new Sonity.SoundParameterBypassVoiceEffects(_values[BypassVoice] > 0.5f, Sonity.UpdateMode.UpdatePlaying));
      return list.ToArray();
    }

    internal string Format(int knob) {
      Knob description = Knobs[knob];
      float value = _values[knob];
      switch (description.Kind) {
        // Uses the same 0.5 threshold as Build and the panel.
        case KnobKind.Bool: return value > 0.5f ? "开" : "关";
        // Casts to int, which truncates. The panel has already rounded the value to a whole
        // number.
        case KnobKind.Int: return ((int)value).ToString(CultureInfo.InvariantCulture);
        default:
          // Shows up to two decimals without trailing zeros. The invariant culture makes the
          // separator always a dot: 1.50 shows as "1.5" and 2.456 as "2.46".
          string number = value.ToString("0.##", CultureInfo.InvariantCulture);
          // Only decibel and semitone values get a leading plus. For example, 3 semitones shows
          // "+3st", -6 dB shows "-6dB", and 0 dB shows "0dB".
          if (description.Unit == "dB" || description.Unit == "st") return (value > 0f ? "+" : string.Empty) + number + description.Unit;
          return number + description.Unit;
      }
    }

    /// <summary>
    /// Produces label and value pairs in Knobs order, separated by two spaces. The result is empty
    /// when nothing changed, which the panel's Line checks by length before appending.
    /// </summary>
    internal string Describe() {
      var sb = new StringBuilder();
      for (int i = 0; i < Knobs.Length; i++) {
        if (!IsChanged(i)) continue;
        if (sb.Length > 0) sb.Append("  ");
        sb.Append(Knobs[i].Label).Append(' ').Append(Format(i));
      }
      return sb.ToString();
    }
  }
}
