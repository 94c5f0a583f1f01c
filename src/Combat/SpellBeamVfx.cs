using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using Unity.Mathematics;
using UnityEngine;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;


namespace UnholyRites.Combat
{
    /// <summary>
    /// A beam spell's line, drawn through the game's own beam renderer.
    ///
    /// This is the same beam the game's real beam weapons draw, provided by
    /// PerfectRandom.Sulfur.Core.RailgunVFX.
    ///
    /// What the caller asks for is the true line, the one damage is resolved along.
    /// It is marched in short steps with a little wander laid over it.
    /// </summary>
    internal static class SpellBeamVfx
    {
        // How many steps the line is drawn in, and how far from the straight line
        // it may wander.
        private const int Segments = 12;
        private const float Wander = 0.28f;

        private static bool _reportedMissing;
        private static bool _reportedFailed;

        /// <summary>
        /// Reused for every beam so no list is allocated per beam; it holds Segments + 1 = 13
        /// points.
        /// </summary>
        private static readonly List<float3> Points = new List<float3>(SpellBeamVfx.Segments + 1);

        internal static void Push(float3 from, float3 to, ElementKind element, float damage)
        {
            RailgunVFX renderer = StaticInstance<RailgunVFX>.Instance;
            // With no renderer the beam is skipped, and the warning is written only the first
            // time.
            if (renderer == null)
            {
                if (!_reportedMissing)
                {
                    _reportedMissing = true;
                    Plugin.Log.LogWarning("The game's beam renderer is not present, so a beam spell is drawn by its voxels alone.");
                }
                return;
            }

            SpellPresentation.Colors(element, out float3 tip, out float3 trail);
            Build(from, to);

            // Thickness grows with the spell's power, and the end flare with the
            // thickness.
            float power = SpellScale.PowerFromDamage(damage);
            // Power is held to 0.5..3, so thickness runs from 0.23 to 0.58; at power 1 it is 0.30
            // and the end flare 0.96.
            float thickness = 0.16f + 0.14f * math.clamp(power, 0.5f, 3f);
            float endFlare = thickness * 3.2f;

            // A refused beam is reported once rather than per beam.
            try
            {
                renderer.PushBeam(Points, new Vector3(trail.x, trail.y, trail.z),
                                  new Vector3(tip.x, tip.y, tip.z), thickness, endFlare, false);
            }
            catch (Exception e)
            {
                if (!_reportedFailed)
                {
                    _reportedFailed = true;
                    Plugin.Log.LogWarning("The game's beam renderer refused a beam, so it is drawn by its voxels alone: " + e.Message);
                }
            }
        }

        private static void Build(float3 from, float3 to)
        {
            Points.Clear();

            float3 axis = to - from;
            float length = math.length(axis);
            // Below 0.01 the direction cannot be normalised reliably, so no wander is laid.
            if (length < 0.01f)
            {
                // A beam with no length is still given two points, and they
                // coincide.
                Points.Add(from);
                Points.Add(to);
                return;
            }

            float3 forward = axis / length;

            // Two axes across forward, along which the wander is laid.
            float3 sideways = math.normalizesafe(math.cross(forward, math.up()), new float3(1f, 0f, 0f));
            // When forward points straight up its cross with up is zero, and sideways falls back
            // to the x axis.
            float3 other = math.normalizesafe(math.cross(sideways, forward), math.up());

            for (int i = 0; i <= Segments; i++)
            {
                // t runs from 0 to 1 inclusive, so the first point is from and the last is to.
                float t = i / (float)Segments;

                // Pinned at both ends: the wander is zero at the first and the
                // last point.
                float sag = math.sin(t * math.PI);
                // The wander peaks at 0.28 either way at the midpoint, where t is 0.5.
                float jitter = Wander * sag;
                float2 offset = new float2(UnityEngine.Random.Range(-jitter, jitter),
                                           UnityEngine.Random.Range(-jitter, jitter));

                Points.Add(from + forward * (length * t) + sideways * offset.x + other * offset.y);
            }
        }
    }
}
