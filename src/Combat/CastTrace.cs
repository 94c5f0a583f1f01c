using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// What a point-blank column stands on.
    ///
    /// The floor is measured on its own ray, and skips what the projectiles do not stop at, so a column
    /// is not left standing on top of the creature it was cast at.
    /// </summary>
    internal static class CastTrace
    {
        /// <summary>
        /// At most eight rays per query. Anything behind eight skipped colliders is not found.
        /// </summary>
        const int MaxSteps = 8;
        /// <summary>
        /// Advancing past the hit surface keeps the next ray from meeting the same collider at
        /// distance zero.
        /// </summary>
        const float Step = 0.02f;
        const float Lift = 0.5f;

        /// <summary>
        /// Where a straight line from <paramref name="from"/> first meets something other than
        /// <paramref name="ignore"/>.
        ///
        /// <para>
        /// This deliberately does not move the origin. The caller only wants to know where the aim comes to rest
        /// along a fixed frame, so it is handed that frame and gets a point back rather than a reframed shot.
        /// </para>
        /// </summary>
        internal static bool Forward(Vector3 from, Vector3 direction, float reach, Unit ignore, out Vector3 point)
        {
            Vector3 origin = from;
            float remaining = reach;

            for (int step = 0; step < MaxSteps && remaining > 0f; step++)
            {
                if (!Physics.Raycast(origin, direction, out RaycastHit hit, remaining,
                        SpellHitResolver.ProjectileMask(), QueryTriggerInteraction.Ignore))
                    break;

                // A hit with no collider, or any hit when nothing is being ignored, is where the
                // aim stops.
                bool cares = hit.collider == null
                    || ignore == null
                    || hit.collider.GetComponentInParent<Unit>() != ignore;

                if (cares)
                {
                    point = hit.point;
                    return true;
                }

                float advance = hit.distance + Step;
                origin += direction * advance;
                remaining -= advance;
            }

            // On a miss the point is still written, at full reach, and false is returned.
            point = from + direction * reach;
            return false;
        }

        /// <summary>
        /// The ground immediately below a point, skipping anything with a <see cref="Unit"/> attached.
        /// </summary>
        /// <remarks>
        /// The ray starts a little above the point, so a point already inside a creature's collider does not
        /// hit that collider from the inside. A creature standing on flat ground resolves to that ground.
        /// </remarks>
        internal static float3 Below(Vector3 from, float reach, Vector3 fallback)
        {
            Vector3 origin = from + Vector3.up * Lift;
            // The extra Lift keeps the search reaching reach below the original point, not below
            // the raised start.
            float remaining = reach + Lift;

            for (int step = 0; step < MaxSteps && remaining > 0f; step++)
            {
                // Every layer is tested here, unlike Forward, but triggers are still ignored.
                if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, remaining,
                        ~0, QueryTriggerInteraction.Ignore))
                    break;

                if (hit.collider == null || hit.collider.GetComponentInParent<Unit>() == null)
                    return hit.point;

                // Step past the unit that was hit and keep going down.
                float advance = hit.distance + Step;
                origin += Vector3.down * advance;
                remaining -= advance;
            }

            // Eight unit hits in a row, or nothing within reach, both return the caller's
            // fallback.
            return fallback;
        }
    }
}
