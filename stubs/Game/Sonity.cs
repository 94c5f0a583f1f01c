// Stand-in for the Sonity sound library the game ships: sound events and parameters; nothing is played.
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

        protected SoundParameterInternals(float value, UpdateMode updateMode)
        {
            valueFloat = value;
            this.updateMode = updateMode;
        }

        protected SoundParameterInternals(bool value, UpdateMode updateMode)
        {
            valueBool = value;
            this.updateMode = updateMode;
        }

        protected SoundParameterInternals(int value, UpdateMode updateMode)
        {
            valueInt = value;
            this.updateMode = updateMode;
        }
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

    /// <summary>A sound asset. Playing and stopping make no sound here.</summary>
    public class SoundEvent : ScriptableObject
    {
        public float maxLength;
        public bool containsLoop;

        public void Play(Transform owner)
        {
        }

        public void Play(Transform owner, SoundParameterInternals[] soundParameters)
        {
        }

        public void PlayAtPosition(Transform owner, Vector3 position)
        {
        }

        public void PlayAtPosition(Transform owner, Vector3 position, SoundParameterInternals[] soundParameters)
        {
        }

        public void Stop(Transform owner, bool allowFadeOut)
        {
        }

        public void StopEverywhere(bool allowFadeOut)
        {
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

        public void StopEverything(bool allowFadeOut)
        {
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
