using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// Finding the next body a spell reaches for.
    ///
    /// A mark jumps, and the jump is chosen when it happens, from the point
    /// the blow struck.
    /// </summary>
    internal static class SpellChain
    {
        /// <summary>
        /// Shared by every search; colliders beyond the first 64 in range are not seen.
        /// </summary>
        private static readonly Collider[] Nearby = new Collider[64];

        /// <summary>
        /// The living unit nearest to a point, out to a given distance, among
        /// those that already carry the mark and have not been visited - or null.
        /// </summary>
        internal static Unit Nearest(Vector3 from, float range, MarkKind mark, List<Unit> visited)
        {
            // A zero or negative range finds nothing.
            if (range <= 0f) return null;

            Unit best = null;
            float bestDistance = float.MaxValue;

            try
            {
                int found = Physics.OverlapSphereNonAlloc(from, range, Nearby,
                                                          SpellHitResolver.TargetMask(),
                                                          QueryTriggerInteraction.Ignore);
                for (int i = 0; i < found; i++)
                {
                    Collider collider = Nearby[i];
                    if (collider == null) continue;

                    // Several colliders of one unit resolve to the same unit, which is then only
                    // compared again.
                    Unit unit = collider.GetComponentInParent<Unit>();
                    if (unit == null || !unit.IsAlive) continue;
                    // Units the chain has already reached are skipped, so it never returns to one.
                    if (visited.Contains(unit)) continue;
                    if (SpellMarks.Read(unit, mark) <= 0f) continue;

                    // The squared distance orders the candidates just as well, without a square
                    // root.
                    float distance = (unit.transform.position - from).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = unit;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"A chain could not look for {mark}: {e.Message}");
                // A failed search gives no target, so the chain stops there.
                return null;
            }

            return best;
        }
    }
}
