/*
 * Turns dead NPCs that are neither civilian nor undead, within an emission's radius, into
 * temporary allies of the caster. Raise gathers them into a shared static list and may pick one
 * body to stand for all of them (stitching). It then claims consumed offerings, spawns copies on
 * the authoritative side and bursts every corpse into gibs. Summon spawns each copy
 * asynchronously. Configure then ties the new unit to its master through RaisedUndead, marks it so
 * it is never raised again and passes the rite seed to Offerings.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnholyRites.Spells.Runtime;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UnholyRites.Combat
{
    internal static class Necromancy
    {
        private const float StandingSeconds = 18f;

        private const float StitchCeiling = 3f;

        /// <summary>
        /// This list is shared across calls. Raise clears it in finally, so an exception never
        /// leaves stale bodies for the next rite.
        /// </summary>
        private static readonly List<Npc> Candidates = new List<Npc>(32);
        private static bool _reportedFailure;

        internal static void Raise(in ActiveEmission e, Unit master, bool authoritative)
        {
            try
            {
                // The search radius is the larger of Scale and HitRadius. A radius of zero or less
                // raises nothing.
                float radius = Mathf.Max(e.Scale, e.HitRadius);
                if (radius <= 0f) return;
                Collect(e.Origin, radius);
                if (Candidates.Count == 0) return;

                // Stitching needs both the flag and at least two bodies. With a single body, the
                // rite acts like an ordinary raise.
                bool stitch = (e.Flags & CastFlags.Stitch) != 0 && Candidates.Count > 1;
                float stitched = 1f;
                int listRow = -1;
                if (stitch) listRow = Largest(out stitched);

                Plugin.Log.LogInfo($"A rite takes {Candidates.Count} of the dead " +
                    $"(mine={e.LocalCast} authoritative={authoritative} consumes={e.Consumes}" +
                    (stitch ? $", stitched into one x{stitched:0.##}" : string.Empty) + ").");

                float given = 0f;
                if (e.Consumes)
                {
                    given = GraveGoods.Claim(in e, e.LocalCast, authoritative);
                    // Only the local caster claims. A stitched rite gives the whole amount to its
                    // one body; otherwise the amount is split evenly, so 90 over 3 bodies is 30
                    // each.
                    if (e.LocalCast) Offerings.Claim(e.Seed, stitch ? given : given / Candidates.Count);
                }

                // For example, a Power of 0.5 gives 9 seconds. The floor keeps a tiny Power from
                // giving less than one second.
                float seconds = Mathf.Max(1f, StandingSeconds * e.Power);
                for (int i = 0; i < Candidates.Count; i++)
                {
                    Npc npc = Candidates[i];
                    if (npc == null) continue;
                    UnitSO definition = npc.unitSO;
                    Vector3 at = npc.transform.position;
                    Quaternion facing = npc.transform.rotation;

                    // Only the authoritative side spawns, and only when there is a master; a
                    // stitched rite spawns just the chosen row. The gibs below still play for
                    // every body.
                    if (authoritative && master != null && (!stitch || i == listRow))
                        Summon(definition, at, facing, master, seconds,
                               e.Consumes ? (uint?)e.Seed : null, stitched);

                    npc.SpawnGibExplosion();
                }
            }
            catch (Exception ex)
            {
                Report(ex);
            }
            finally
            {
                Candidates.Clear();
            }
        }

        /// <summary>
        /// Picks the body with the highest Volatility and returns the sum divided by that largest
        /// value, clamped to 1–3. Volatilities of 4, 2 and 2 give 8/4 = 2, and four bodies of 10
        /// give 4, which is capped at 3. If every reading is zero, row 0 is chosen with a factor of
        /// 1.
        /// </summary>
        private static int Largest(out float stitch)
        {
            int row = -1;
            float most = 0f, sum = 0f;
            for (int i = 0; i < Candidates.Count; i++)
            {
                Npc npc = Candidates[i];
                float amount = npc != null && npc.Stats != null
                    ? npc.Stats.GetAttribute(EntityAttributes.Volatility) : 0f;
                if (float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f) amount = 0f;
                sum += amount;
                if (row < 0 || amount > most) { row = i; most = amount; }
            }
            stitch = most > 0f ? Mathf.Clamp(sum / most, 1f, StitchCeiling) : 1f;
            return row;
        }

        private static void Collect(Unity.Mathematics.float3 centre, float radius)
        {
            Candidates.Clear();
            UnitManager units = StaticInstance<UnitManager>.Instance;
            if (units == null) return;
            Npc[] pool = units.GetAllNpcs(true);
            if (pool == null) return;
            float sq = radius * radius;
            Vector3 c = centre;
            for (int i = 0; i < pool.Length; i++)
            {
                Npc npc = pool[i];
                if (npc == null || npc.UnitState != UnitState.Dead || npc.unitSO == null) continue;
                if (RaisedBody.Marks(npc)) continue;
                if (!IsEligible(npc)) continue;
                if ((npc.transform.position - c).sqrMagnitude > sq) continue;
                Candidates.Add(npc);
            }
        }

        private static bool IsEligible(Npc npc)
        {
            UnitSO defines = npc.unitSO;
            if (defines.isCivilian) return false;
            if ((defines.unitType & UnitType.Undead) != 0) return false;
            return true;
        }

        private static async void Summon(UnitSO definition, Vector3 at, Quaternion facing,
                                         Unit master, float seconds, uint? rite, float stitch)
        {
            try
            {
                Unit raised = await definition.SpawnUnitAsync(Plugin.Behaviour, at, facing);
                if (raised == null) return;
                Configure(raised, master, seconds, rite, stitch);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }

        private static void Configure(Unit raised, Unit master, float seconds, uint? rite, float stitch)
        {
            // The InstantDeathOnTouch status is registered as applied by the master and set to
            // CharmValue without overwrite. RaisedUndead renews this same pair every half second.
            raised.RegisterAppliedStatus(EntityAttributes.InstantDeathOnTouch, master);
            raised.Stats.SetStatus(EntityAttributes.InstantDeathOnTouch, RaisedUndead.CharmValue, overwrite: false);
            Endowment.ApplyRaised(raised, Endowment.HealthEquivalent(0f, stitch));
            if (raised is Npc body) body.RequestUnitOpacity(0f);
            RaisedBody.Mark(raised);

            RaisedUndead binding = raised.gameObject.AddComponent<RaisedUndead>();
            binding.Bind(raised, master, seconds, stitch);
            Offerings.Announce(raised, Endowment.HealthEquivalent(0f, stitch));
            // Only consumed rites pass a seed, so that the endowment lands now or once Offerings
            // records the value.
            if (rite.HasValue) Offerings.Endow(rite.Value, binding);
        }

        private static void Report(Exception ex)
        {
            // Only the first failure is logged, because the flag is never reset.
            if (_reportedFailure) return;
            _reportedFailure = true;
            Plugin.Log.LogWarning($"The dead could not be raised: {ex}");
        }
    }
}
