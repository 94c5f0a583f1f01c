using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Stats;
using Sonity;
using Sonity.Internal;
using UnholyRites.Spells;
using UnholyRites.Spells.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// A glyph, a curtain or a carpet is a shape that holds still, and a thing that
    /// holds still is what a loop is for.
    ///
    /// HOW IT PLAYS
    ///   One voice per emission, rather than one sound at each of its voxels. The
    ///   voice plays on a game object of its own that is moved to where the
    ///   emission is every frame, and it is stopped and destroyed once the
    ///   emission is gone.
    /// </summary>
    internal static class SpellAmbience
    {
        /// <summary>
        /// Owns the game object its sound plays on; Silence destroys it.
        /// </summary>
        private sealed class Voice
        {
            public GameObject Owner;
            public SoundEvent Sound;
        }

        /// <summary>
        /// Keyed by emission seed, so two active emissions with the same seed would share one
        /// voice.
        /// </summary>
        private static readonly Dictionary<uint, Voice> Voices = new Dictionary<uint, Voice>();
        // Per-frame scratch, reused rather than rebuilt. Ended is filled first and
        // then walked, so Voices is never changed while it is being enumerated.
        private static readonly HashSet<uint> Seen = new HashSet<uint>();
        private static readonly List<uint> Ended = new List<uint>();

        // A game asset the mod does not ship; looked up among the loaded SoundEvents
        // when first asked for, and kept. When it is missing, dark ground effects
        // stay silent.
        private const string DarkLoopAsset = "SFX_Bullet_Effect_Dark_Loop_SE";
        private static SoundEvent _darkLoop;
        private static bool _darkLoopResolved;

        private static bool _reportedFailure;

        internal static void Sync(SpellRuntime runtime, float now)
        {
            // No runtime means no emissions, so every voice is stopped.
            if (runtime == null)
            {
                StopAll();
                return;
            }
            try
            {
                Seen.Clear();
                for (int i = 0; i < runtime.ActiveCount; i++)
                {
                    ActiveEmission e;
                    // An emission that is not born yet is not marked seen, and any voice it has is
                    // swept.
                    if (!runtime.TryGet(i, out e) || now < e.BirthTime)
                        continue;
                    SoundEvent sound = Ambience(e, now - e.BirthTime);
                    if (sound == null)
                        continue;
                    // Only emissions that have a sound are marked, so one whose sound becomes null
                    // loses its voice in the sweep.
                    Seen.Add(e.Seed);
                    Follow(e, sound, now);
                }
                // After the loop; if anything above throws, this frame's sweep is skipped.
                Sweep();
            }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>
        /// Only anchored emissions get a voice: a settled wisp, and a dark sigil
        /// or rise.
        /// </summary>
        private static SoundEvent Ambience(in ActiveEmission e, float age)
        {
            if (e.Delivery != DeliveryKind.Anchored)
                return null;
            if (e.Pattern == VoxelPattern.Wisp)
            {
                // Only once it has settled.
                return age >= e.GrowDuration ? SpellAudio.AttributeSound((EntityAttributes)23, true) : null;
            }
            if (e.Pattern != VoxelPattern.Sigil && e.Pattern != VoxelPattern.Rise)
                return null;
            return e.Element == ElementKind.Dark ? DarkLoop() : null;
        }

        internal static bool Covers(in ActiveEmission e)
        {
            // Asked at age 0, so a wisp counts as covered only when its GrowDuration is 0 or less.
            return Ambience(e, 0f) != null;
        }

        private static void Follow(in ActiveEmission e, SoundEvent sound, float now)
        {
            float3 at = SpellRuntime.Evaluate(e, now - e.BirthTime);
            Voice voice;
            if (Voices.TryGetValue(e.Seed, out voice))
            {
                // An owner destroyed elsewhere is forgotten without stopping; a changed sound ends
                // the old voice. Either way a new voice starts below.
                if (voice.Owner == null) { Voices.Remove(e.Seed); }
                else if (voice.Sound != sound) { Silence(e.Seed); }
                else { voice.Owner.transform.position = new Vector3(at.x, at.y, at.z); return; }
            }
            GameObject owner = new GameObject("UnholyRites ambience");
            owner.transform.position = new Vector3(at.x, at.y, at.z);
            SoundParameterInternals[] scaling = SpellAudio.Scaling(e.Power);
            if (scaling == null) sound.Play(owner.transform);
            else sound.Play(owner.transform, scaling);
            // The old entry has been removed above, so Add cannot meet a duplicate key.
            Voices.Add(e.Seed, new Voice { Owner = owner, Sound = sound });
        }

        private static void Sweep()
        {
            if (Voices.Count == 0) return;
            // Ended is filled before Silence runs, because Silence removes from Voices.
            Ended.Clear();
            foreach (KeyValuePair<uint, Voice> pair in Voices)
                if (!Seen.Contains(pair.Key)) Ended.Add(pair.Key);
            for (int i = 0; i < Ended.Count; i++) Silence(Ended[i]);
        }

        internal static void StopAll()
        {
            if (Voices.Count == 0) return;
            Ended.Clear();
            foreach (uint seed in Voices.Keys) Ended.Add(seed);
            for (int i = 0; i < Ended.Count; i++) Silence(Ended[i]);
        }

        private static void Silence(uint seed)
        {
            Voice voice;
            if (!Voices.TryGetValue(seed, out voice)) return;
            // Removed before stopping, so a stop that throws still ends the entry.
            Voices.Remove(seed);
            try
            {
                if (voice.Owner != null)
                {
                    // Stopped at its own transform, as the voice ends on the mod's
                    // terms rather than on its own.
                    voice.Sound.Stop(voice.Owner.transform, true);
                    UnityEngine.Object.Destroy(voice.Owner);
                }
            }
            catch (Exception ex) { Report(ex); }
        }

        private static SoundEvent DarkLoop()
        {
            if (_darkLoopResolved) return _darkLoop;
            try
            {
                SoundEvent[] loaded = Resources.FindObjectsOfTypeAll<SoundEvent>();
                if (loaded == null || loaded.Length == 0) return null; // leave it unresolved: try again once something has loaded
                for (int i = 0; i < loaded.Length; i++)
                    if (loaded[i] != null && loaded[i].name == DarkLoopAsset) { _darkLoop = loaded[i]; break; }
                // Marked resolved after one full search, found or not, so a missing asset is not
                // searched for again.
                _darkLoopResolved = true;
                Plugin.Log.LogInfo(_darkLoop != null
                    ? "Dark ground effects will hum with '" + DarkLoopAsset + "'."
                    : "'" + DarkLoopAsset + "' is not loaded in this build, so dark ground effects will " +
                      "stand there silently. Nothing else is affected.");
            }
            catch (Exception ex) { _darkLoopResolved = true; Report(ex); }
            return _darkLoop;
        }

        private static void Report(Exception ex)
        {
            // Only the first failure is logged; later ones are silent.
            if (_reportedFailure) return;
            _reportedFailure = true;
            Plugin.Log.LogWarning("Spell ambience is unavailable and will stay silent: " + ex);
        }
    }
}
