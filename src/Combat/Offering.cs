/*
 * Matches raised undead to the value offered for the rite that raised them, whichever of the two
 * arrives first. Claim and Receive record a per-body value under a rite seed and endow any units
 * already waiting on that seed. Endow applies a recorded value at once, or queues the unit under
 * its seed. Entries older than sixty seconds are swept out. RaisedBody is a bare marker component
 * that sets raised units apart from others.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace UnholyRites.Combat
{
    internal sealed class RaisedBody : MonoBehaviour
    {
        internal static bool Marks(Component candidate)
        {
            // The presence of the component is the whole test; the component holds no state.
            return candidate != null && candidate.GetComponent<RaisedBody>() != null;
        }

        internal static void Mark(Component unit)
        {
            // Repeated calls add nothing, so a unit never carries two markers.
            if (unit == null || Marks(unit)) return;
            unit.gameObject.AddComponent<RaisedBody>();
        }
    }

    internal static class Offerings
    {
        private const float Keep = 60f;

        private sealed class Pending
        {
            public float At;
            public readonly List<RaisedUndead> Units = new List<RaisedUndead>(2);
        }

        private struct Given
        {
            public float Value;
            public float At;
        }

        private static readonly Dictionary<uint, Given> Recorded = new Dictionary<uint, Given>();
        private static readonly Dictionary<uint, Pending> Waiting = new Dictionary<uint, Pending>();
        private static float _prunedAt;

        internal static event Action<uint, float> Claimed;
        internal static event Action<Unit, float> Endowed;

        internal static void Announce(Unit unit, float value)
        {
            if (unit == null || value < 0f) return;
            // Negative values are ignored.
            Endowed?.Invoke(unit, value);
        }

        /// <summary>
        /// Claim records the value and raises Claimed. Receive records without raising it, so
        /// values passed in through Receive never trigger Claimed.
        /// </summary>
        internal static void Claim(uint seed, float perBody)
        {
            Record(seed, perBody);
            Claimed?.Invoke(seed, perBody);
        }

        internal static void Receive(uint seed, float perBody)
        {
            Record(seed, perBody);
        }

        internal static void Endow(uint seed, RaisedUndead undead)
        {
            if (undead == null) return;
            Prune();
            if (Recorded.TryGetValue(seed, out Given given))
            {
                undead.Endow(given.Value);
            }
            else
            {
                if (!Waiting.TryGetValue(seed, out Pending pending))
                {
                    pending = new Pending();
                    Waiting[seed] = pending;
                }
                // Each new waiter refreshes the timestamp, so a queue ages from the time its
                // latest unit was added.
                pending.At = Time.time;
                pending.Units.Add(undead);
            }
        }

        internal static void Clear()
        {
            Recorded.Clear();
            Waiting.Clear();
        }

        private static void Record(uint seed, float perBody)
        {
            // Values that are zero, negative, NaN or infinite are not recorded. Units waiting on
            // such a seed stay queued until they are pruned.
            if (perBody <= 0f || !IsFinite(perBody)) return;
            Prune();
            Recorded[seed] = new Given { Value = perBody, At = Time.time };
            if (!Waiting.TryGetValue(seed, out Pending pending)) return;
            // The queue is removed before the units are endowed. RaisedUndead.Endow ignores repeat
            // calls.
            Waiting.Remove(seed);
            for (int i = 0; i < pending.Units.Count; i++)
                if (pending.Units[i] != null) pending.Units[i].Endow(perBody);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void Prune()
        {
            float now = Time.time;
            // The sweep runs at most once every Keep seconds, so an entry can outlive Keep by up
            // to another Keep, about 120 seconds in all.
            if (now - _prunedAt < Keep) return;
            _prunedAt = now;
            List<uint> stale = null;
            foreach (KeyValuePair<uint, Given> pair in Recorded)
                if (now - pair.Value.At >= Keep)
                {
                    stale = stale ?? new List<uint>();
                    stale.Add(pair.Key);
                }
            foreach (KeyValuePair<uint, Pending> pair in Waiting)
                if (now - pair.Value.At >= Keep)
                {
                    stale = stale ?? new List<uint>();
                    stale.Add(pair.Key);
                }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                Recorded.Remove(stale[i]);
                Waiting.Remove(stale[i]);
            }
        }
    }
}
