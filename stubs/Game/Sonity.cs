// Stand-in for the Sonity sound library the game ships: sound events and parameters; a play or a stop is printed, nothing is heard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Sonity.Internal
{
    /// <summary>A parameter handed to a sound as it plays.</summary>
    public abstract class SoundParameterInternals
    {
        public float valueFloat;
        public bool valueBool;
        public int valueInt;
        public UpdateMode updateMode;
        private readonly string _shown;

        protected SoundParameterInternals(float value, UpdateMode updateMode)
        {
            valueFloat = value;
            this.updateMode = updateMode;
            _shown = value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        protected SoundParameterInternals(bool value, UpdateMode updateMode)
        {
            valueBool = value;
            this.updateMode = updateMode;
            _shown = value.ToString();
        }

        protected SoundParameterInternals(int value, UpdateMode updateMode)
        {
            valueInt = value;
            this.updateMode = updateMode;
            _shown = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The parameter's kind and the value it was given, such as "PitchSemitone -4".</summary>
        public override string ToString() => GetType().Name.Substring("SoundParameter".Length) + " " + _shown;
    }
}

namespace Sonity
{
    using Sonity.Internal;

    public enum UpdateMode
    {
        Once,
        Continuous,
        UpdatePlaying,
    }

    /// <summary>A sound asset. Each play and stop writes a line: the sound, where, and the parameters passed.</summary>
    public class SoundEvent : ScriptableObject
    {
        /// <summary>The sounds playing, each until its length has run (a loop until it is stopped).</summary>
        internal static readonly Dictionary<SoundEvent, float> Playing = new Dictionary<SoundEvent, float>();

        public float maxLength;
        public bool containsLoop;

        public void Play(Transform owner) => Play(owner, null);

        public void Play(Transform owner, SoundParameterInternals[] soundParameters)
        {
            Started();
            Print("plays on " + owner.name + " at " + owner.position, soundParameters);
        }

        public void PlayAtPosition(Transform owner, Vector3 position) => PlayAtPosition(owner, position, null);

        public void PlayAtPosition(Transform owner, Vector3 position, SoundParameterInternals[] soundParameters)
        {
            Started();
            Print("plays at " + position, soundParameters);
        }

        /// <summary>
        /// allowFadeOut is ignored here and in StopEverywhere, so the sound leaves the playing list
        /// and its line is printed at once; in Sonity, true lets the sound fade out and false stops
        /// it at once.
        /// </summary>
        public void Stop(Transform owner, bool allowFadeOut)
        {
            Playing.Remove(this);
            Print("stops on " + owner.name, null);
        }

        public void StopEverywhere(bool allowFadeOut)
        {
            Playing.Remove(this);
            Print("stops everywhere", null);
        }

        private void Started() => Playing[this] = containsLoop ? float.PositiveInfinity : Time.time + maxLength;

        private void Print(string what, SoundParameterInternals[] soundParameters)
        {
            Console.Out.WriteLine("Sound " + name + " " + what
                + (soundParameters != null && soundParameters.Length > 0 ? ": " + string.Join(", ", soundParameters.Select(p => p.ToString())) : ""));
        }

        public float GetMaxLength() => maxLength;

        public bool GetContainsLoop() => containsLoop;
    }

    public class SoundManager : MonoBehaviour
    {
        public static SoundManager Instance { get; set; }

        public SoundManager()
        {
            Instance = this;
        }

        /// <summary>Stops every sound that is still playing.</summary>
        public void StopEverything(bool allowFadeOut)
        {
            foreach (SoundEvent sound in SoundEvent.Playing.Where(p => p.Value > Time.time).Select(p => p.Key).ToList())
                sound.StopEverywhere(allowFadeOut);
            SoundEvent.Playing.Clear();
        }
    }

    public class SoundParameterVolumeDecibel : SoundParameterInternals
    {
        public SoundParameterVolumeDecibel(float volumeDecibel, UpdateMode updateMode = UpdateMode.Once) : base(volumeDecibel, updateMode) { }
    }

    public class SoundParameterPitchSemitone : SoundParameterInternals
    {
        public SoundParameterPitchSemitone(float pitchSemitone, UpdateMode updateMode = UpdateMode.Once) : base(pitchSemitone, updateMode) { }
    }

    public class SoundParameterDistanceScale : SoundParameterInternals
    {
        public SoundParameterDistanceScale(float distanceScale) : base(distanceScale, UpdateMode.Once) { }
    }

    public class SoundParameterReverse : SoundParameterInternals
    {
        public SoundParameterReverse(bool reverse, UpdateMode updateMode = UpdateMode.Once) : base(reverse, updateMode) { }
    }

    public class SoundParameterDistortionIncrease : SoundParameterInternals
    {
        public SoundParameterDistortionIncrease(float distortionIncrease, UpdateMode updateMode = UpdateMode.Once) : base(distortionIncrease, updateMode) { }
    }

    public class SoundParameterStartPosition : SoundParameterInternals
    {
        public SoundParameterStartPosition(float startPosition) : base(startPosition, UpdateMode.Once) { }
    }

    public class SoundParameterIncrease2D : SoundParameterInternals
    {
        public SoundParameterIncrease2D(float increase2D, UpdateMode updateMode = UpdateMode.Once) : base(increase2D, updateMode) { }
    }

    public class SoundParameterForce2D : SoundParameterInternals
    {
        public SoundParameterForce2D(bool force2D) : base(force2D, UpdateMode.Once) { }
    }

    public class SoundParameterStereoPan : SoundParameterInternals
    {
        public SoundParameterStereoPan(float stereoPan, UpdateMode updateMode = UpdateMode.Once) : base(stereoPan, updateMode) { }
    }

    public class SoundParameterReverbZoneMixDecibel : SoundParameterInternals
    {
        public SoundParameterReverbZoneMixDecibel(float reverbZoneMixDecibel, UpdateMode updateMode = UpdateMode.Once) : base(reverbZoneMixDecibel, updateMode) { }
    }

    public class SoundParameterDelay : SoundParameterInternals
    {
        public SoundParameterDelay(float delay) : base(delay, UpdateMode.Once) { }
    }

    public class SoundParameterFadeInLength : SoundParameterInternals
    {
        public SoundParameterFadeInLength(float fadeInLength, UpdateMode updateMode = UpdateMode.Once) : base(fadeInLength, updateMode) { }
    }

    public class SoundParameterFadeInShape : SoundParameterInternals
    {
        public SoundParameterFadeInShape(float fadeInShape, UpdateMode updateMode = UpdateMode.Once) : base(fadeInShape, updateMode) { }
    }

    public class SoundParameterFadeOutLength : SoundParameterInternals
    {
        public SoundParameterFadeOutLength(float fadeOutLength, UpdateMode updateMode = UpdateMode.Once) : base(fadeOutLength, updateMode) { }
    }

    public class SoundParameterFadeOutShape : SoundParameterInternals
    {
        public SoundParameterFadeOutShape(float fadeOutShape, UpdateMode updateMode = UpdateMode.Once) : base(fadeOutShape, updateMode) { }
    }

    public class SoundParameterIntensity : SoundParameterInternals
    {
        public SoundParameterIntensity(float intensity, UpdateMode updateMode = UpdateMode.Once) : base(intensity, updateMode) { }
    }

    public class SoundParameterPolyphony : SoundParameterInternals
    {
        public SoundParameterPolyphony(int polyphony) : base(polyphony, UpdateMode.Once) { }
    }

    public class SoundParameterBypassReverbZones : SoundParameterInternals
    {
        public SoundParameterBypassReverbZones(bool bypassReverbZones, UpdateMode updateMode = UpdateMode.Once) : base(bypassReverbZones, updateMode) { }
    }

    public class SoundParameterBypassListenerEffects : SoundParameterInternals
    {
        public SoundParameterBypassListenerEffects(bool bypassListenerEffects, UpdateMode updateMode = UpdateMode.Once) : base(bypassListenerEffects, updateMode) { }
    }

    public class SoundParameterBypassVoiceEffects : SoundParameterInternals
    {
        public SoundParameterBypassVoiceEffects(bool bypassVoiceEffects, UpdateMode updateMode = UpdateMode.Once) : base(bypassVoiceEffects, updateMode) { }
    }
}
