/*
 * Each frame this code walks the spell runtime's active emissions and turns them into hits. A
 * projectile is swept along the stretch it covered since the last frame. A descent lands once its
 * delay has passed, and an anchored zone strikes on a tick schedule. Every damaging hit goes
 * through Strike, which builds the game's projectile hit packet, applies marks and pushes, and
 * queues kills and element reactions. Those queues are drained only after the whole pass, in the
 * order retire, reactions, kills. Layer masks are looked up lazily and cached statically, and the
 * scratch buffers _overlap and _struck are reused by every query, so any query's results hold only
 * until the next one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnholyRites.Spells.Runtime;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// One resolver keeps the per-frame queues (reactions, kills, retirements) and two ledgers that
    /// are pruned over time: kill tallies per emission seed and first shoves per cast and target.
    /// </summary>
    internal sealed class SpellHitResolver
    {
        /// <summary>
        /// Raised from FireKills once for every queued kill that passes the branch range check. Its
        /// arguments are the cast seed, the branch (0 when no OnKill payload was chosen), the
        /// point, the direction, the target's max health and whether the cast was local. A handler
        /// that throws is logged and does not stop the other kills.
        /// </summary>
        internal static event Action<uint, ushort, float3, float3, float, bool> KillSettled;
        /// <summary>
        /// Raised only through CreditKill. Inside this class that happens only for queued kills
        /// from local casts. ReplayKill never raises it, so a replayed branch does not credit a
        /// second time.
        /// </summary>
        internal static event Action<uint, float> KillCredited;

        /// <summary>
        /// An exception from a handler is swallowed and only its message is logged, so a listener
        /// can never break the frame's kill loop.
        /// </summary>
        internal static void CreditKill(uint castSeed, float maxHealth)
        {
            try { KillCredited?.Invoke(castSeed, maxHealth); }
            catch (Exception error) { Plugin.Log.LogError("A kill could not be credited: " + error.Message); }
        }

        /// <summary>
        /// If runtime is null or deltaTime is not positive, it returns before touching any field.
        /// The payload table, friendly-fire setting and runtime from the previous call then stay
        /// cached. Each emission runs through expiry, grave goods, raising and collision dispatch.
        /// Only after all of them are done are retirements, reactions and kills processed.
        /// </summary>
        internal void Resolve(SpellRuntime runtime, PayloadTable payloads, float now, float deltaTime, bool friendlyFire)
        {
            if (runtime == null || deltaTime <= 0f)
            {
                return;
            }

            // These are kept in fields because FirePayload, IsExcluded, Strike and FireReactions
            // read them without taking them as parameters.
            _payloads = payloads;
            _friendlyFire = friendlyFire;
            _runtime = runtime;
            // The count is read once before the loop, so emissions added during this pass do not
            // move the loop bound.
            int count = runtime.ActiveCount;
            _retireAfterSweep.Clear();
            for (int i = 0; i < count; i++)
            {
                ActiveEmission emission;
                // An emission whose birth time is still in the future is skipped untouched until
                // it becomes due.
                if (!runtime.TryGet(i, out emission) || now < emission.BirthTime)
                {
                    continue;
                }
                float age = now - emission.BirthTime;
                try
                {
                    // On expiry the OnMiss payload fires at the position the emission would have
                    // at its current age, with an upward normal. For example, with Lifetime 2 and
                    // age 2.1 it fires at Evaluate(2.1). The emission is marked spent only when a
                    // matching OnMiss payload actually fired; otherwise it carries on to the steps
                    // below.
                    if (!emission.Spent && emission.Lifetime > 0f && age >= emission.Lifetime
                        && FirePayload(runtime, in emission, PayloadTrigger.OnMiss, SpellRuntime.Evaluate(in emission, age), UpAxis, now))
                    {
                        emission.Spent = true;
                        runtime.Set(i, in emission);
                        continue;
                    }
                    // The caster is resolved from its slot every frame. A missing caster disables
                    // damage, but raising, grave goods and collision handling still run.
                    Unit caster = ResolveCaster(emission.CasterSlot);
                    bool damages = !emission.SuppressDamage && caster != null;
                    // Grave goods are drawn every frame while a consuming local cast has not yet
                    // raised. Setting Raised below ends the drawing.
                    if (emission.Consumes && emission.LocalCast && !emission.Raised)
                    {
                        GraveGoods.Draw(in emission, now);
                    }
                    // Raised is written back to the runtime before Necromancy.Raise is called.
                    // Even if Raise throws and the catch stores the copy, the flag is already set
                    // and the emission cannot raise twice.
                    if (emission.Raises && !emission.Raised && age >= emission.RaiseAge)
                    {
                        emission.Raised = true;
                        runtime.Set(i, in emission);
                        Necromancy.Raise(in emission, caster, damages);
                    }
                    if (emission.Collision == CollisionKind.None || emission.Spent)
                    {
                        continue;
                    }
                    // The emission is passed by ref. Each resolver persists its own changes with
                    // runtime.Set, and anything not written back is lost when this iteration ends.
                    switch (emission.Delivery)
                    {
                        case DeliveryKind.Forward:
                            ResolveProjectile(runtime, i, ref emission, caster, damages, age, deltaTime, now);
                            break;

                        case DeliveryKind.Descend:
                            ResolveDescend(runtime, i, ref emission, caster, damages, age, now);
                            break;

                        case DeliveryKind.Anchored:
                            ResolveAnchored(runtime, i, ref emission, caster, damages, age, now);
                            break;
                    }
                }
                catch (Exception error)
                {
                    // A failure marks the emission spent, so it is not retried on every later
                    // frame. It is not added to the retirement list here.
                    emission.Spent = true;
                    runtime.Set(i, in emission);
                    Plugin.Log.LogError("Spell hit resolution failed: " + error);
                }
            }
            // Indices collected during the sweep are retired together only once the loop has
            // finished with every index. The list is then cleared for the next frame.
            runtime.RetireAll(_retireAfterSweep);
            _retireAfterSweep.Clear();
            // Reactions queued by Strike during the sweep fire only now, after every emission has
            // been resolved. Queued kills are drained last.
            FireReactions();
            FireKills(runtime, now);
        }

        /// <summary>
        /// Shared by StrikeArea, MarkArea and FindHostileInside. Its length of MaxOverlap caps how
        /// many colliders one area query can consider.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[MaxOverlap];
        /// <summary>
        /// Deduplicates units within a single area, mark or beam pass, so a unit with several
        /// colliders is handled once. CopyStruck hands out its latest contents.
        /// </summary>
        private readonly List<Unit> _struck = new List<Unit>(MaxOverlap);
        private readonly List<PendingReaction> _reactions = new List<PendingReaction>();
        private readonly List<PendingKill> _kills = new List<PendingKill>();
        /// <summary>
        /// Keyed by emission seed: x counts the kills already spent against KillBudget, and y is
        /// the time of the latest one. FireKills prunes it.
        /// </summary>
        private readonly Dictionary<uint, float2> _killsBy = new Dictionary<uint, float2>();
        private readonly List<uint> _killsForget = new List<uint>();
        private readonly List<int> _retireAfterSweep = new List<int>();
        private PayloadTable _payloads;
        /// <summary>
        /// The key packs a cast seed and a unit instance id, and the value is the time of the first
        /// shove. Together they allow at most one shove per cast per target.
        /// </summary>
        private readonly Dictionary<long, float> _shoved = new Dictionary<long, float>();
        private readonly List<long> _forget = new List<long>();
        /// <summary>
        /// The time of the last prune, which keeps FirstShove from rescanning _shoved more than
        /// once every five seconds.
        /// </summary>
        private float _lastForget;
        private bool _reportedOverlapLimit;
        private bool _reportedTargeting;
        private readonly RaycastHit[] _beamHits = new RaycastHit[64];
        private bool _reportedBeamLimit;
        private bool _friendlyFire;
        private SpellRuntime _runtime;
        private static readonly float3 UpAxis = new float3(0f, 1f, 0f);
        private const int MaxOverlap = 128;
        private const uint PayloadSeedSalt = 461845907u;
        /// <summary>
        /// A projectile kill's follow-up starts this far above the dead unit's feet. Every other
        /// kind of kill starts KillDrop above them and points straight down.
        /// </summary>
        private const float KillLift = 1f;
        private const float KillDrop = 2.4f;
        private static readonly uint KillSalt = 19217u;
        /// <summary>
        /// A zone's OnHit payload is spawned this far above the feet of the hostile it found, aimed
        /// downward.
        /// </summary>
        private const float GroundHitDrop = 2.4f;
        /// <summary>
        /// The occlusion ray starts this far above an area's centre rather than at the centre
        /// itself.
        /// </summary>
        private const float OcclusionLift = 0.5f;

        // Layers whose bodies spells can damage.
        private static readonly string[] TargetLayers = { "Entities", "Breakable", "Player", "Hitbox" };
        /// <summary>
        /// These three masks are static, so they are shared by every resolver. The resolved flags
        /// make each lookup happen at most once after it succeeds.
        /// </summary>
        private static int _unitMask;
        private static bool _unitMaskResolved;
        private static int _geometryMask;
        private static bool _geometryMaskResolved;
        private static int _projectileMask;
        private static bool _projectileMaskResolved;

        /// <summary>
        /// The mask gets one bit for each named layer that exists, and missing names (layer -1) are
        /// skipped. For example, Entities on layer 9 and Player on layer 8 give 512 | 256 = 768.
        /// The resolved flag is set before the work, so the all-layers fallback and its warning
        /// happen only once.
        /// </summary>
        private static int UnitMask()
        {
            if (_unitMaskResolved)
            {
                return _unitMask;
            }
            _unitMaskResolved = true;
            int mask = 0;
            for (int i = 0; i < TargetLayers.Length; i++)
            {
                int layer = LayerMask.NameToLayer(TargetLayers[i]);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            if (mask == 0)
            {
                Plugin.Log.LogWarning("None of the layers spells damage were found, so area damage falls back"
                    + " to querying every layer. Large effects may drop targets.");
                mask = -1;
            }
            _unitMask = mask;
            return _unitMask;
        }

        /// <summary>
        /// Without a GameManager it returns 0 and caches nothing, so a later call tries again. A
        /// zero mask turns off occlusion in IsOccluded and wall stops in MeasureBeam. Once the
        /// value is cached, a zero from the game stays zero.
        /// </summary>
        private static int GeometryMask()
        {
            if (_geometryMaskResolved)
            {
                return _geometryMask;
            }
            GameManager manager = StaticInstance<GameManager>.Instance;
            if (manager == null)
            {
                return 0;
            }
            _geometryMaskResolved = true;
            _geometryMask = manager.geometryLayer.value;
            if (_geometryMask == 0)
            {
                Plugin.Log.LogWarning("The game reports no geometry layers, so area spells will reach through walls.");
            }
            return _geometryMask;
        }

        /// <summary>
        /// Without a ProjectileSystem it returns -1 (every layer) uncached, and a later call
        /// retries. Otherwise the game's projectile layers are OR'd with the unit mask, so sweeps
        /// also reach spell targets outside those layers. A -1 stays -1 through the OR.
        /// </summary>
        internal static int ProjectileMask()
        {
            if (_projectileMaskResolved)
            {
                return _projectileMask;
            }
            ProjectileSystem projectiles = StaticInstance<ProjectileSystem>.Instance;
            if (projectiles == null)
            {
                return -1;
            }
            _projectileMaskResolved = true;
            int mask = projectiles.collisionLayers.value;
            if (mask == 0)
            {
                Plugin.Log.LogWarning("The game reports no projectile collision layers, so spells in flight"
                    + " stop on every collider, invisible walls included.");
                mask = -1;
            }
            _projectileMask = mask | UnitMask();
            return _projectileMask;
        }

        /// <summary>
        /// An OnKill branch is chosen only when KillSlot names an OnKill payload and this emission
        /// seed's tally is still under KillBudget. Choosing it bumps the tally and stamps the time.
        /// The branch is KillSlot minus the payload's base slot plus one, so 0 means no branch. For
        /// example, BaseSlot 5 and KillSlot 7 give branch 3.
        /// </summary>
        private void QueueKill(in ActiveEmission e, Unit target, float now)
        {
            int branch = 0;
            int slot = 0;
            if (e.KillSlot > 0 && _payloads != null && _payloads.TryGet(e.KillSlot, out PayloadTable.Entry payload)
                && payload.Trigger == PayloadTrigger.OnKill)
            {
                // The budget is counted per emission Seed, so each emission has its own allowance
                // rather than one shared by the whole cast.
                float2 tally = _killsBy.TryGetValue(e.Seed, out float2 known) ? known : float2.zero;
                if (tally.x < e.KillBudget)
                {
                    _killsBy[e.Seed] = new float2(tally.x + 1f, now);
                    branch = e.KillSlot - payload.BaseSlot + 1;
                    slot = e.KillSlot;
                }
            }

            float3 feet = target.transform.position;
            float3 point;
            float3 direction;
            if (e.Delivery == DeliveryKind.Forward)
            {
                // A projectile kill carries on along its flat travel from chest height.
                float3 flat = new float3(e.Direction.x, 0f, e.Direction.z);
                // Travel that is purely vertical has no flat heading, so it falls back to +Z.
                direction = math.lengthsq(flat) > 1e-06f ? math.normalize(flat) : new float3(0f, 0f, 1f);
                point = feet + UpAxis * KillLift;
            }
            else
            {
                direction = -UpAxis;
                point = feet + UpAxis * KillDrop;
            }
            // Everything is copied by value, and the target's max health is read now, so FireKills
            // does not depend on the emission or the target afterwards. MaxHealth is 0 when the
            // target has no stats.
            _kills.Add(new PendingKill
            {
                CastSeed = e.CastSeed,
                Branch = branch,
                Slot = slot,
                Point = point,
                Direction = direction,
                MaxHealth = target.Stats != null ? target.Stats.GetAttribute(EntityAttributes.MaxHealth) : 0f,
                SuppressDamage = e.SuppressDamage,
                CasterSlot = e.CasterSlot,
                Mine = e.LocalCast,
                Flags = e.Flags
            });
        }

        /// <summary>
        /// Kill tallies are pruned only once there are more than 256 of them, dropping seeds whose
        /// last kill is over 60 seconds old. Then every pending kill is range-checked, has its
        /// branch played, is credited when local, and is announced. The queue is emptied at the
        /// end.
        /// </summary>
        private void FireKills(SpellRuntime runtime, float now)
        {
            if (_killsBy.Count > 256)
            {
                foreach (KeyValuePair<uint, float2> entry in _killsBy)
                {
                    if (now - entry.Value.y > 60f)
                    {
                        _killsForget.Add(entry.Key);
                    }
                }
                for (int i = 0; i < _killsForget.Count; i++)
                {
                    _killsBy.Remove(_killsForget[i]);
                }
                _killsForget.Clear();
            }

            for (int i = 0; i < _kills.Count; i++)
            {
                PendingKill kill = _kills[i];
                // The branch must fit a ushort for FireKillBranch and the event. A kill outside
                // 0..65535 is skipped entirely, with no credit, event or log.
                if (kill.Branch < 0 || kill.Branch > ushort.MaxValue)
                {
                    continue;
                }
                // played stays false when there is no branch (0) or when FireKillBranch found
                // nothing to fire.
                bool played = kill.Branch > 0 && FireKillBranch(runtime, kill.CastSeed, (ushort)kill.Branch, kill.Slot,
                    kill.Point, kill.Direction, now,
                    CastAuthority.Inherited(kill.SuppressDamage, kill.CasterSlot, kill.Mine), kill.Flags);
                // Only kills from casts flagged local are credited here. KillSettled below is
                // still raised for every kill.
                if (kill.Mine)
                {
                    CreditKill(kill.CastSeed, kill.MaxHealth);
                }
                try
                {
                    KillSettled?.Invoke(kill.CastSeed, (ushort)kill.Branch, kill.Point, kill.Direction, kill.MaxHealth, kill.Mine);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogError("A kill could not be announced: " + error.Message);
                }
                Plugin.Log.LogInfo($"A spell's own blow killed: cast {kill.CastSeed}, mine={kill.Mine}, "
                    + (kill.Branch > 0 ? $"branch {kill.Branch} " + (played ? "played here." : "not played.") : "no branch."));
            }
            _kills.Clear();
        }

        /// <summary>
        /// Plays an announced kill's OnKill branch from the cast seed, branch, point and direction,
        /// using the RecentCasts record for authority, flags and base slot. It returns false when
        /// the cast is unknown or too old, when the resolved slot belongs to another base slot, or
        /// when that slot's trigger is not OnKill. The kill budget is neither read nor charged, and
        /// _payloads must already have been set by an earlier Resolve.
        /// </summary>
        internal bool ReplayKill(SpellRuntime runtime, uint castSeed, ushort branch, float3 point, float3 direction, float now)
        {
            if (_payloads == null || !RecentCasts.TryGet(castSeed, now, out RecentCasts.Record record))
            {
                return false;
            }
            int slot = PayloadTable.Resolve(branch, record.BaseSlot);
            if (!_payloads.TryGet(slot, out PayloadTable.Entry payload) || payload.BaseSlot != record.BaseSlot
                || payload.Trigger != PayloadTrigger.OnKill)
            {
                return false;
            }
            return FireKillBranch(runtime, castSeed, branch, slot, point, direction, now,
                CastAuthority.Inherited(record.SuppressDamage, record.CasterSlot, record.Mine), record.Flags);
        }

        /// <summary>
        /// Builds a temporary forward carrier so FirePayload can spawn the branch. Its seed mixes
        /// the cast seed, the branch and the point rounded to hundredths (1.234 becomes 123), so
        /// the same inputs always give the same seed. Because the normal is passed as -direction,
        /// the spawn backs off the kill point: lift is max(0.05, 0.05) + 0.3 = 0.35, so the origin
        /// is point - direction * 0.35.
        /// </summary>
        private bool FireKillBranch(SpellRuntime runtime, uint castSeed, ushort branch, int slot, float3 point,
            float3 direction, float now, CastAuthority authority, CastFlags flags)
        {
            if (slot <= 0 || runtime == null)
            {
                return false;
            }
            ActiveEmission carrier = new ActiveEmission
            {
                Delivery = DeliveryKind.Forward,
                Direction = direction,
                HitRadius = 0.05f,
                KillSlot = slot,
                Seed = castSeed ^ KillSalt ^ branch * 2654435761u ^ math.hash(math.round(point * 100f)),
                SuppressDamage = authority.SuppressDamage,
                CasterSlot = authority.CasterSlot,
                LocalCast = authority.Mine,
                CastSeed = castSeed,
                Flags = flags
            };
            return FirePayload(runtime, in carrier, PayloadTrigger.OnKill, point, -direction, now);
        }

        /// <summary>
        /// The emission's path is evaluated at the previous and current ages, and the segment
        /// between them is swept. While the sweep keeps meeting living units and pierces remain
        /// (non-bursting only), each one is struck, OnHit fires, damage falls off, and the sweep
        /// continues past it. The final contact then bursts or strikes, bounces off geometry if it
        /// can, or finally spends the emission with spill, reactor arrival, audio, payload, impact
        /// visual and retirement.
        /// </summary>
        private void ResolveProjectile(SpellRuntime runtime, int index, ref ActiveEmission emission,
            Unit caster, bool damages, float age, float deltaTime, float now)
        {
            // The previous age is clamped at zero, so on the first frame the segment starts at the
            // emission's origin.
            float previousAge = Mathf.Max(0f, age - deltaTime);
            float3 from = SpellRuntime.Evaluate(in emission, previousAge);
            float3 to = SpellRuntime.Evaluate(in emission, age);
            float3 step = to - from;
            float distance = math.length(step);
            // A step shorter than 0.0001 is not swept, so a stationary emission does nothing this
            // frame.
            if (distance < 0.0001f)
            {
                return;
            }

            float radius = math.max(emission.HitRadius, 0.05f);
            float3 direction = step / distance;
            RaycastHit hit;

            float3 cast = from;
            float length = distance;
            Unit target;
            bool struckUnit;
            do
            {
                // A clear path leaves the emission alive. Pierce changes already written back with
                // runtime.Set remain.
                if (!Sweep(cast, radius, direction, length, emission.IgnoreUnit,
                    out hit))
                {
                    return;
                }
                target = hit.collider.GetComponentInParent<Unit>();
                // A hit landing on a held shield does not count as striking its bearer.
                if (target != null && IsShield(target, hit.point, radius))
                {
                    target = null;
                }
                // A dead unit still stops the projectile, but the hit is reported as a miss for
                // audio and for choosing the payload trigger.
                struckUnit = target != null && target.IsAlive;

                if (struckUnit && emission.PierceLeft > 0 && !emission.Bursts)
                {
                    if (damages && !IsExcluded(target, caster, emission.Flags))
                    {
                        Strike(target, caster, in emission, hit.point, hit.normal);
                    }
                    int pierced = target.GetInstanceID();
                    SpellAudio.Hit(emission.Element, emission.Voice, hit.point, emission.Power);
                    FirePayload(runtime, in emission, PayloadTrigger.OnHit, hit.point, hit.normal,
                        now, false, pierced);
                    emission.PierceLeft--;
                    // Each pierce keeps 70% of the damage: 100, then 70, then 49.
                    emission.Damage *= 0.7f;
                    emission.IgnoreUnit = pierced;
                    emission.Pierced = true;
                    // Clearing MissSlot stops a projectile that has pierced from ever firing an
                    // OnMiss payload, whether at the final contact or on expiry.
                    emission.MissSlot = 0;
                    // Persist as a living emission; retirement happens only when the ball finally stops.
                    runtime.Set(index, in emission);
                    // The sweep restarts from where this contact happened and covers only the
                    // remaining length. The updated IgnoreUnit makes the next Sweep step past the
                    // unit just pierced.
                    cast += direction * hit.distance;
                    length -= hit.distance;
                    if (length <= 0.0001f)
                    {
                        return;
                    }
                    continue;
                }
                // Any contact that is not a pierce ends the loop and goes to final handling.
                break;
            }
            while (length > 0.0001f);

            if (emission.Bursts)
            {
                if (damages)
                {
                    // The burst centre is pushed off the surface by radius + 0.1, so the area is
                    // not buried in it. With radius 0.2 it sits 0.3 out, and without an
                    // ImpactRadius the area radius is 0.2 * 4 = 0.8.
                    float3 burstCentre = (float3)hit.point + (float3)hit.normal * (radius + 0.1f);
                    StrikeArea(burstCentre, emission.ImpactRadius > 0f
                        ? emission.ImpactRadius : radius * 4f, in emission, caster, target);
                }
            }
            else if (target != null && damages && !IsExcluded(target, caster, emission.Flags))
            {
                Strike(target, caster, in emission, hit.point, hit.normal);
            }

            // Only a non-bursting emission with bounces left, no unit struck, a motion that may
            // bounce, and a collider on a geometry layer rebounds. Everything else falls through
            // and is spent.
            if (!emission.Bursts && emission.BounceLeft > 0 && target == null && hit.collider != null
                && CanBounce(emission.Motion)
                && ((1 << hit.collider.gameObject.layer) & GeometryMask()) != 0)
            {
                // Strike through the partial step this frame covered rather than rewinding to its start.
                float portion = distance - length + hit.distance;
                // For example: the frame's step distance is 2, no pierce happened (length 2), and
                // the hit is 0.5 in, so portion is 0.5 and the fraction 0.25. With previousAge 1.0
                // and deltaTime 0.1, bounceAge is 1.025.
                float bounceAge = previousAge + deltaTime * math.saturate(portion / distance);
                Rebound(runtime, index, ref emission, hit, radius, bounceAge, caster);
                SpellAudio.Impact(emission.Element, emission.Voice, hit.point, emission.Power, hit.collider);
                return;
            }

            // The emission is marked spent and persisted before the side effects that follow, and
            // its index is queued for retirement only after all of them.
            emission.Spent = true;
            runtime.Set(index, in emission);
            SpellLiquid.Spill(emission.Element, emission.Spill, hit.point, hit.normal, caster,
                damages, emission.Seed);
            // Reactor arrival needs damage and is skipped when the struck target is petrified.
            if (damages && (target == null || !target.IsPetrified))
            {
                SpellReactor.Arrive(runtime, in emission, caster, hit.point);
            }

            if (struckUnit)
            {
                SpellAudio.Hit(emission.Element, emission.Voice, hit.point, emission.Power);
            }
            else
            {
                SpellAudio.Impact(emission.Element, emission.Voice, hit.point,
                    emission.Power, hit.collider);
            }
            // The pierced unit's id is passed as the ignore id only when this emission has pierced
            // before. Otherwise 0 is passed.
            FirePayload(runtime, in emission, struckUnit ? PayloadTrigger.OnHit : PayloadTrigger.OnMiss,
                hit.point, hit.normal, now, false,
                struckUnit && emission.Pierced ? target.GetInstanceID() : 0);
            // The impact visual uses the same radius as a burst: ImpactRadius if it is set,
            // otherwise four times the sweep radius.
            SpawnImpact(runtime, in emission, hit.point,
                emission.ImpactRadius > 0f ? emission.ImpactRadius : radius * 4f);
            _retireAfterSweep.Add(index);
        }

        // Deflect off the struck surface: mirror, damp or flatten the flight, and restart from the
        // contact so the next frame sweeps outward instead of back through the wall.
        private static void Rebound(SpellRuntime runtime, int index, ref ActiveEmission emission,
            RaycastHit hit, float radius, float age, Unit caster)
        {
            // A degenerate contact normal falls back to straight up.
            float3 normal = math.normalizesafe(hit.normal, UpAxis);
            float3 velocity = emission.Direction * emission.Speed;
            float3 reflected;
            // For an arc, gravity accumulated over the age is added to the velocity, and 1.5 times
            // the normal component is removed instead of 2. For example, (5, -4, 0) on a floor
            // becomes (5, 2, 0) rather than (5, 4, 0).
            if (emission.Motion == MotionKind.Arc)
            {
                // A lobbed arc keeps its forward run and loses gravity's share of the bounce.
                velocity += new float3(0f, -9.8f, 0f) * age;
                float alongNormal = math.dot(velocity, normal);
                reflected = velocity - (1.5f * alongNormal) * normal;
            }
            else
            {
                reflected = velocity - 2f * math.dot(velocity, normal) * normal;
            }
            float speed = math.length(reflected);
            // If the reflection is slower than 0.5, the emission is launched straight off the
            // surface at its old speed, but no slower than 0.5.
            if (speed < 0.5f)
            {
                speed = math.max(emission.Speed, 0.5f);
                reflected = normal * speed;
            }

            // The flight restarts from the contact point, offset outward by radius + 0.02. Birth
            // time moves forward by age and Lifetime shrinks by the same amount (never below
            // 0.05), so the total life is kept. For example, Lifetime 3 at age 1.2 becomes 1.8.
            emission.Origin = (float3)hit.point + normal * (radius + 0.02f);
            emission.Direction = reflected / speed;
            emission.Speed = speed;
            emission.Lifetime = math.max(0.05f, emission.Lifetime - age);
            emission.BirthTime += age;
            emission.BounceLeft--;
            // After a bounce the sweep ignores the caster, or nothing when there is no caster.
            emission.IgnoreUnit = caster != null ? caster.GetInstanceID() : 0;
            runtime.Set(index, in emission);

            // The counter is static, so only the first three bounces in the process are logged,
            // across every resolver.
            if (_reportedBounces < 3)
            {
                _reportedBounces++;
                Plugin.Log.LogInfo($"A projectile glanced off '{hit.collider.name}' at {(float3)hit.point},"
                    + $" {emission.BounceLeft} bounce(s) left.");
            }
        }

        private static int _reportedBounces;
        private const float ArcRestitution = 0.5f;

        /// <summary>
        /// Motions other than these three never rebound and are spent on their first geometry
        /// contact.
        /// </summary>
        internal static bool CanBounce(MotionKind motion) =>
            motion == MotionKind.Straight
            || motion == MotionKind.Arc
            || motion == MotionKind.Homing;

        /// <summary>
        /// Runs once the arrival delay has passed. A descent with a TickInterval turns into an
        /// anchored zone: it gets no OnHit payload and no landing strike, and ResolveAnchored
        /// handles it from then on. Any other descent is spent, fires OnHit at its origin and
        /// strikes an area of ImpactRadius, or 3 when that is unset. Impact audio and spill happen
        /// in both cases, whether or not the descent damages.
        /// </summary>
        private void ResolveDescend(SpellRuntime runtime, int index, ref ActiveEmission emission,
            Unit caster, bool damages, float age, float now)
        {
            // Nothing lands until the descent has arrived.
            if (age < emission.ArrivalDelay)
            {
                return;
            }

            bool persists = emission.TickInterval > 0f;
            if (persists)
            {
                // A durable zone becomes anchored rather than retiring.
                emission.Delivery = DeliveryKind.Anchored;
            }
            else
            {
                emission.Spent = true;
            }
            runtime.Set(index, in emission);

            if (!persists)
            {
                FirePayload(runtime, in emission, PayloadTrigger.OnHit, emission.Origin, UpAxis, now);
            }
            SpellAudio.Impact(emission.Element, emission.Voice, emission.Origin, emission.Power);
            SpellLiquid.Spill(emission.Element, emission.Spill, emission.Origin, Vector3.up, caster,
                damages, emission.Seed);
            if (!damages)
            {
                return;
            }
            SpellReactor.Arrive(runtime, in emission, caster, emission.Origin);
            if (persists)
            {
                return;
            }
            float radius = emission.ImpactRadius > 0f ? emission.ImpactRadius : 3f;
            StrikeArea(emission.Origin, radius, in emission, caster, null);
        }

        /// <summary>
        /// Works only for zones with a positive TickInterval, once age reaches NextTickAge. Each
        /// tick can fire the zone's OnHit payload above the nearest visible hostile, using up one
        /// of HitsLeft, and then either marks or strikes everything in the radius. The radius is
        /// HitRadius, or Scale when that is unset.
        /// </summary>
        private void ResolveAnchored(SpellRuntime runtime, int index, ref ActiveEmission emission,
            Unit caster, bool damages, float age, float now)
        {
            if (emission.TickInterval <= 0f || age < emission.NextTickAge)
            {
                return;
            }
            // Catch up without inventing ticks that should already have elapsed.
            do
            {
                // For example, with interval 0.5, NextTickAge 1.0 and a hitch to age 2.3, the
                // schedule runs 1.5, 2.0, 2.5 and stops. Only one tick happens this frame, and the
                // next is due at 2.5.
                emission.NextTickAge += emission.TickInterval;
            }
            while (emission.NextTickAge <= age);
            runtime.Set(index, in emission);
            if (!SpellAmbience.Covers(in emission))
            {
                SpellAudio.Tick(emission.Element, emission.Voice, emission.Origin, emission.Power);
            }

            float radius = emission.HitRadius > 0f ? emission.HitRadius : emission.Scale;

            // A zone that has spent its strikes fires no further OnHit payloads.
            if (emission.HitSlot > 0 && emission.HitsLeft > 0
                && FindHostileInside(emission.Origin, radius, out Vector3 struckFeet)
                && FirePayload(runtime, in emission, PayloadTrigger.OnHit, struckFeet + Vector3.up * GroundHitDrop, UpAxis, now, true))
            {
                emission.HitsLeft--;
                // After a zone has fired an OnHit payload, MissSlot is cleared, so the zone fires
                // no OnMiss payload afterwards.
                emission.MissSlot = 0;
                runtime.Set(index, in emission);
            }

            if (!damages)
            {
                return;
            }
            if (emission.MarkOnly)
            {
                MarkArea(emission.Origin, radius, in emission, caster);
                return;
            }
            StrikeArea(emission.Origin, radius, in emission, caster, null);
        }

        /// <summary>
        /// The slot is picked by trigger, and it returns false unless that slot holds a payload
        /// with the same trigger. The spawn is lifted off the surface along the normal: by
        /// max(HitRadius, 0.05) + 0.3 for forward carriers (0.5 at HitRadius 0.2) and by 0.3
        /// otherwise. A downward request aims at -Y, forward carriers keep their travel direction,
        /// and everything else aims up.
        /// </summary>
        private bool FirePayload(SpellRuntime runtime, in ActiveEmission carrier,
            PayloadTrigger trigger, float3 point, float3 normal, float now, bool downward = false, int ignoreUnit = 0)
        {
            int slot = trigger == PayloadTrigger.OnKill ? carrier.KillSlot : trigger == PayloadTrigger.OnHit ? carrier.HitSlot : carrier.MissSlot;
            if (slot == 0 || _payloads == null || !_payloads.TryGet(slot, out PayloadTable.Entry payload)
                || payload.Trigger != trigger)
            {
                return false;
            }

            // Spawn fortifications and loose casts above the surface that armed them.
            float3 away = math.lengthsq(normal) > 1e-06f ? math.normalize(normal) : UpAxis;
            float lift = carrier.Delivery == DeliveryKind.Forward ? math.max(carrier.HitRadius, 0.05f) + 0.3f : 0.3f;
            float3 pointDirection = downward
                ? -UpAxis
                : carrier.Delivery == DeliveryKind.Forward ? carrier.Direction : UpAxis;
            if (math.lengthsq(pointDirection) < 1e-06f)
            {
                pointDirection = UpAxis;
            }
            CastTarget cast = new CastTarget
            {
                Origin = point + away * lift,
                Direction = math.normalize(pointDirection),
                // Ground placement only for payloads that carry more than projectiles.
                Point = NeedsGround(in payload) ? CastTrace.Below(point, 30f, point) : point,
                HasPoint = true
            };
            // The payload seed also mixes in HitsLeft and PierceLeft, so successive hits and
            // pierces of one emission seed their payloads differently.
            SpellCaster.CastPayload(in payload, runtime, in cast,
                (carrier.Seed ^ PayloadSeedSalt) + (uint)(carrier.HitsLeft * -1640531535)
                + (uint)(carrier.PierceLeft * 40503), now, Plugin.VoxelDensity.Value,
                CastAuthority.Inherited(carrier.SuppressDamage, carrier.CasterSlot, carrier.LocalCast),
                _payloads, ignoreUnit, carrier.CastSeed, carrier.Flags);
            return true;
        }

        /// <summary>
        /// Returns true as soon as any emission in the payload is not Forward. A payload made only
        /// of projectiles, or with no emission list, keeps the raw hit point.
        /// </summary>
        private static bool NeedsGround(in PayloadTable.Entry payload)
        {
            IReadOnlyList<Emission> emissions = payload.Emissions;
            if (emissions == null)
            {
                return false;
            }
            for (int i = 0; i < emissions.Count; i++)
            {
                if (emissions[i].Delivery.Kind != DeliveryKind.Forward)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The overlap query ignores triggers and considers at most _overlap.Length colliders, and
        /// it warns once per resolver when that is reached. Each unit is handled once however many
        /// colliders it has, and it must pass the exclusion and occlusion checks. It is struck at
        /// its collider's closest point, with a normal pointing outward from the centre.
        /// </summary>
        private void StrikeArea(float3 centre, float radius, in ActiveEmission e,
            Unit caster, Unit applied = null)
        {
            ReportTargetingOnce();
            int found = Physics.OverlapSphereNonAlloc(centre, radius, _overlap, UnitMask(),
                QueryTriggerInteraction.Ignore);
            if (found >= _overlap.Length && !_reportedOverlapLimit)
            {
                _reportedOverlapLimit = true;
                Plugin.Log.LogWarning($"A spell area query filled all {_overlap.Length} slots at radius"
                    + $" {radius:0.#}. Targets beyond that were not considered, so some damage was dropped.");
            }

            _struck.Clear();
            Vector3 eye = (Vector3)centre + Vector3.up * OcclusionLift;
            int occlusionMask = GeometryMask();
            for (int i = 0; i < found; i++)
            {
                Collider collider = _overlap[i];
                if (collider == null)
                {
                    continue;
                }
                Unit target = collider.GetComponentInParent<Unit>();
                if (target == null || IsExcluded(target, caster, e.Flags) || _struck.Contains(target))
                {
                    continue;
                }
                // A wall between the area's centre and the collider cancels the hit, so an area cannot
                // reach through geometry. The unit the projectile itself struck is never occluded.
                if (target != applied && IsOccluded(eye, collider, occlusionMask))
                {
                    continue;
                }
                _struck.Add(target);
                // If the centre lies inside the collider, the closest point equals the centre and
                // the normal falls back to up.
                Vector3 strike = collider.ClosestPoint((Vector3)centre);
                Vector3 fromCentre = strike - (Vector3)centre;
                Vector3 normal = fromCentre.sqrMagnitude > 1e-06f ? fromCentre.normalized : Vector3.up;
                Strike(target, caster, in e, strike, normal);
            }

            // Strike the projectile's own target directly when the query above did not reach it.
            if (applied != null && !_struck.Contains(applied) && !IsExcluded(applied, caster, e.Flags))
            {
                _struck.Add(applied);
                Vector3 at = applied.transform.position;
                Vector3 away = at - (Vector3)centre;
                Strike(applied, caster, in e, at, away.sqrMagnitude > 1e-06f ? away.normalized : Vector3.up);
            }
        }

        /// <summary>
        /// Returns at once when Damage is not positive, so a zero-damage emission applies no mark,
        /// push, nail cash-out, attacker report or reaction. The caster is used without a null
        /// check, so it must be non-null. Pending-reaction, nail and kill eligibility are all read
        /// before the damage lands, because the hit may change them.
        /// </summary>
        private void Strike(Unit target, Unit caster, in ActiveEmission e,
            Vector3 point, Vector3 normal)
        {
            if (e.Damage <= 0f)
            {
                return;
            }
            // A petrified body arms no reaction.
            Reaction rule = default;
            float reactionAmount = 0f;
            bool primed = !target.IsPetrified
                && SpellReactor.Pending(target, in e, out rule, out reactionAmount);
            bool self = caster != null && target == caster;
            bool rosterPlayer = !self && IsRosterPlayer(target);
            DamageTypes type = self ? DamageTypes.Spell : SpellDamage.DamageTypeFor(e.Element, rosterPlayer);
            ProjectileRay ray = new ProjectileRay((float3)point, ProjectileTypes.Spell)
            {
                radius = math.max(e.HitRadius, 0.05f),
                // Carry the element into the game's own hit packet and blood visuals; _damageType is what scales.
                effect = SpellDamage.ToProjectileEffect(e.Element),
                shotOrLastBounceFrom = e.Origin,
                barrelPosition = e.Origin,
                startTime = Time.time,
                ownerInstID = caster.GetInstanceID(),
                playImpactSounds = true
            };
            // The caster takes only its own share; fire on a burning target doubles; all else hits in full.
            float hitAmount = self
                ? e.Damage * SpellDamage.PlayerShare(e.Element)
                : e.Damage * SpellDamage.OilFactor(e.Element, target);
            ProjectileDamage damage = new ProjectileDamage(hitAmount, type, 0f);
            ray.damageComps.Add(ref damage);
            ProjectileData data = new ProjectileData
            {
                damageType = type,
                caliber = CaliberTypes.Default,
                isPlayer = caster.isPlayer,
                sourceUnit = caster,
                ownerPosition = caster.transform.position,
                // The game's projectile flow asserts a non-negative explicit amount; when there is
                // none it falls back to the ray damages above.
                explicitDamage = 0f
            };
            EntityAttributes statusToApply = SpellMarks.ToStatus(e.Mark);
            // A once-per-target mark is not applied again while it is still present.
            bool markPresent = e.MarkOnce && SpellMarks.Read(target, e.Mark) > 0f;
            float nailCash = 0f;
            // A nail cashes only on a direct, non-self, unsuppressed hit outside indirect scope on
            // a target that is not petrified. It is paid below only if the target survives the
            // hit.
            if ((e.Flags & CastFlags.Nail) != 0 && !self && !e.SuppressDamage
                && SpellDamageScope.Indirect <= 0 && !target.IsPetrified)
            {
                nailCash = NailLedger.Cash(target, e.CastSeed);
            }
            // Mark amounts are additive to their element, so an increment is reduced to the gap
            // remaining below the cap.
            float markAmount = SpellMarks.TopsUp(e.Mark)
                ? e.MarkAmount - SpellMarks.Read(target, e.Mark) : e.MarkAmount;
            // A hex is not laid on a body that never turns aggressive.
            bool calmHex = e.Mark == MarkKind.Hex && target.Stats != null
                && target.Stats.GetStatus(EntityAttributes.NoEnemyAggression) > 0f;
            bool generatedStatus = statusToApply != EntityAttributes.UNSET && markAmount > 0f && !markPresent && !self && !calmHex;
            if (generatedStatus)
            {
                // The status rides the hit packet's on-hit modifiers with a 100% proc, so the game
                // applies it as part of the hit.
                ModifierData modifier = new ModifierData
                {
                    attribute = statusToApply,
                    value = markAmount,
                    modType = PerfectRandom.Sulfur.Core.CharacterStats.StatModType.ConstantMultiplier,
                    procChance = 100f
                };
                data.modifiersOnHit.Add(ref modifier);
            }
            // A Brand is recorded in the nail ledger only when its status was actually attached to
            // this hit.
            if (generatedStatus && e.Mark == MarkKind.Brand)
            {
                NailLedger.Branded(target, e.CastSeed);
            }

            // Only a direct, unsuppressed, non-self hit on a living, player-hostile, aggressive
            // target can queue a kill. That happens when the target is no longer alive after the
            // hit.
            bool killCandidate = !self && !e.SuppressDamage && SpellDamageScope.Indirect <= 0
                && target.IsAlive && target.IsHostileTo(FactionIds.Player)
                && (target.Stats == null || target.Stats.GetStatus(EntityAttributes.NoEnemyAggression) <= 0f);

            // The Unit overload is the catch-all: it forks on target kind and runs the
            // projectile active effects, so damage, modifiers and the hit packet all land.
            SpellDamageScope.Spell++;
            try
            {
                ProjectileUtilities.ProcessUnitHit((float3)point, (float3)normal, ray, data,
                    default, target, caster);
            }
            finally
            {
                SpellDamageScope.Spell--;
            }
            if (killCandidate && !target.IsAlive)
            {
                QueueKill(in e, target, Time.time);
            }
            // Cash in what the nail held as a separate holy hit without a mark, push or reaction.
            if (nailCash > 0f && target.IsAlive)
            {
                // The cash-out is a modified copy of e with no flags, struck inside indirect
                // scope. It therefore cannot cash a nail again or queue a kill.
                ActiveEmission cashout = e;
                cashout.Damage = nailCash;
                cashout.Element = ElementKind.Holy;
                cashout.Mark = MarkKind.None;
                cashout.MarkAmount = 0f;
                cashout.Push = 0f;
                cashout.NoReaction = true;
                cashout.Flags = CastFlags.None;
                StrikeUnit(target, caster, in cashout, point);
            }
            // Every hex hit renews the link, so a re-struck target becomes the newest.
            if (e.Mark == MarkKind.Hex && !self && !calmHex)
            {
                HexLinks.Linked(caster, target);
            }

            // Pushes apply only to NPCs, and FirstShove limits them to once per cast per target.
            if (e.Push != 0f && !self && !e.SuppressDamage && target is Npc npc && FirstShove(e.CastSeed, target))
            {
                Shove(npc, in e, point, normal);
            }
            ReportAttacker(target, caster, self);

            // A primed reaction fires after the pass once its charge is spent.
            if (primed && _runtime != null && SpellReactor.Spend(target, rule, e.Seed))
            {
                QueueReaction(rule, reactionAmount, point, caster, in e, target);
            }
        }

        // Impose a mark over an area. The query, occlusion and hostility rules match the
        // other area searches; only the resulting effect differs.
        private void MarkArea(float3 centre, float radius, in ActiveEmission e, Unit caster)
        {
            // Unlike StrikeArea, it skips player units, non-NPCs and protected NPCs, and it does
            // not log the targeting report or the overlap limit.
            if (e.MarkAmount <= 0f)
            {
                return;
            }
            int found = Physics.OverlapSphereNonAlloc(centre, radius, _overlap, UnitMask(),
                QueryTriggerInteraction.Ignore);
            Vector3 eye = (Vector3)centre + Vector3.up * OcclusionLift;
            int occlusionMask = GeometryMask();
            _struck.Clear();
            for (int i = 0; i < found; i++)
            {
                Collider collider = _overlap[i];
                Unit target = collider != null ? collider.GetComponentInParent<Unit>() : null;
                if (target == null || _struck.Contains(target) || target.isPlayer
                    || !target.IsAlive || !(target is Npc npc) || npc.IsProtectedNpc
                    || !target.IsHostileTo(FactionIds.Player)
                    || (target.Stats != null && target.Stats.GetStatus(EntityAttributes.NoEnemyAggression) > 0f)
                    || IsOccluded(eye, collider, occlusionMask))
                {
                    continue;
                }
                _struck.Add(target);
                // Top up to the cap rather than adding the full amount, so repeated ticks do not
                // stack the mark past it.
                float increment = e.MarkAmount - SpellMarks.Read(target, e.Mark);
                if (increment > 0f)
                {
                    SpellMarks.Apply(target, e.Mark, increment, caster);
                }
                if ((e.Flags & CastFlags.Vigil) != 0)
                {
                    VigilLedger.Record(target, e.Mark, caster);
                }
            }
        }

        // Find the nearest living, unprotected, hostile NPC inside this zone that is in clear sight of
        // its centre, and report where it stands.
        private bool FindHostileInside(float3 centre, float radius, out Vector3 feet)
        {
            // The nearest hostile is picked by squared distance from the centre to the unit's
            // transform, which needs no square roots. feet stays default when nothing qualifies.
            feet = default;
            int found = Physics.OverlapSphereNonAlloc(centre, radius, _overlap, UnitMask(),
                QueryTriggerInteraction.Ignore);
            Vector3 eye = (Vector3)centre + Vector3.up * OcclusionLift;
            int occlusionMask = GeometryMask();
            float best = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                Collider hit = _overlap[i];
                Unit target = hit != null ? hit.GetComponentInParent<Unit>() : null;
                if (target == null || target.isPlayer || !target.IsAlive
                    || !(target is Npc npc) || npc.IsProtectedNpc
                    || !target.IsHostileTo(FactionIds.Player)
                    || (target.Stats != null && target.Stats.GetStatus(EntityAttributes.NoEnemyAggression) > 0f)
                    || IsOccluded(eye, hit, occlusionMask))
                {
                    continue;
                }

                Vector3 position = target.transform.position;
                float distance = ((Vector3)centre - position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    feet = position;
                }
            }

            return best < float.MaxValue;
        }

        // A sphere sweep the whole step thickness, so a fast or small projectile reads any
        // collider it crosses between frames. The ignored unit is stepped past rather than
        // stopping the sweep.
        private static bool Sweep(float3 from, float radius, float3 direction, float distance,
            int ignore, out RaycastHit hit)
        {
            // Up to four sphere casts are made. When a contact belongs to the ignored unit, the
            // cast moves 0.02 past the contact distance and tries again. For example, over a
            // distance of 3 with a first contact at 0.4, the next cast starts 0.42 further on with
            // 2.58 left. Running out of tries or of distance counts as no hit.
            Vector3 origin = from;
            float remaining = distance;
            for (int skip = 0; skip < 4; skip++)
            {
                if (!Physics.SphereCast(origin, radius, direction, out hit, remaining,
                    ProjectileMask(), QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
                // The parent Unit lookup is skipped entirely when there is no unit to ignore.
                Unit unit = ignore != 0 ? hit.collider.GetComponentInParent<Unit>() : null;
                if (unit == null || unit.GetInstanceID() != ignore)
                {
                    return true;
                }
                // Step past the ignored unit's volume along the same direction.
                float advance = hit.distance + 0.02f;
                origin += (Vector3)direction * advance;
                remaining -= advance;
                if (remaining <= 0f)
                {
                    break;
                }
            }
            hit = default;
            return false;
        }

        private bool FirstShove(uint castSeed, Unit target)
        {
            float now = Time.time;
            // The ledger is pruned only when it holds over 256 entries, and at most once every
            // five seconds. Each prune drops shoves older than 30 seconds.
            if (_shoved.Count > 256 && now - _lastForget > 5f)
            {
                _lastForget = now;
                _forget.Clear();
                foreach (KeyValuePair<long, float> entry in _shoved)
                {
                    if (now - entry.Value > 30f)
                    {
                        _forget.Add(entry.Key);
                    }
                }
                for (int i = 0; i < _forget.Count; i++)
                {
                    _shoved.Remove(_forget[i]);
                }
            }
            // The cast seed fills the high 32 bits. The instance id is cast through uint so a
            // negative id does not sign-extend over the seed.
            long key = ((long)castSeed << 32) | (uint)target.GetInstanceID();
            if (_shoved.ContainsKey(key))
            {
                return false;
            }
            _shoved[key] = now;
            return true;
        }

        // Push an NPC horizontally away from the projectile's travel, or from the hit's normal for
        // area effects; a negative push pulls instead.
        private static void Shove(Npc npc, in ActiveEmission e, Vector3 point, Vector3 normal)
        {
            // A non-bursting projectile pushes along its travel, and everything else along the hit
            // normal, both flattened. A heading with a flat length under 0.2 falls back to the
            // direction from the emission's origin to the NPC.
            Vector3 away = e.Delivery == DeliveryKind.Forward && !e.Bursts ? (Vector3)e.Direction : normal;
            away.y = 0f;
            if (away.sqrMagnitude < 0.04f)
            {
                away = npc.transform.position - (Vector3)e.Origin;
                away.y = 0f;
            }
            if (away.sqrMagnitude < 1e-4f)
            {
                return;
            }

            away.Normalize();
            // The push magnitude is 80 per unit of Push. For a pull, it is scaled by distance over
            // radius, clamped to 0.25..1. With Push -2, HitRadius 4 and the NPC 1 away, that is
            // 160 * 0.25 = 40.
            float magnitude = math.abs(e.Push) * 80f;
            float orientationSpeed;
            if (e.Push < 0f)
            {
                away = -away;
                // A pull weakens toward the centre of the field.
                Vector3 offset = npc.transform.position - (Vector3)e.Origin;
                offset.y = 0f;
                float authoredRadius = e.HitRadius > 0f ? e.HitRadius : 3f;
                magnitude *= Mathf.Clamp(offset.magnitude / authoredRadius, 0.25f, 1f);
            }
            // The orientation speed maps magnitude 80..960 onto 100..500. For example, 520 gives
            // 300.
            orientationSpeed = Mathf.Lerp(100f, 500f, Mathf.InverseLerp(80f, 960f, magnitude));
            npc.ReceiveKnockback(away, magnitude, orientationSpeed, true, false);
        }

        // A held shield is its own collision body, made for blocking; the point of impact landing
        // inside its shape means the shield caught the hit.
        private static bool IsShield(Unit target, Vector3 point, float radius)
        {
            // A shield needs a hitmesh with a valid frame index. The hit point is tested against
            // its shape using the sweep radius.
            Hitmesh mesh = target.hitmesh;
            return mesh != null && mesh.hitboxFrameIndex != -1
                && mesh.PointInShape(point, out ShapeId shape, out Vector3 _, radius)
                && shape.part == Parts.Shield;
        }

        // Note who struck, then arm the game's own retaliation the way a player shot does.
        // Skipped for hits on the caster itself and when the caster is missing or a player.
        private static void ReportAttacker(Unit target, Unit caster, bool self)
        {
            if (self || caster == null || caster.isPlayer || !(target is Npc npc)
                || npc.AiAgent == null || !npc.IsAlive)
            {
                return;
            }
            npc.AiAgent.ReportLastSeen(caster, caster.transform.position,
                npc.transform.position, true);
            // The first-aggro hook runs only once for each NPC.
            if (!npc.hasBeenAggroedOnce)
            {
                npc.OnFirstAggro();
            }
        }

        /// <summary>
        /// The emission is stored as a copy, together with the point, caster and target, for
        /// FireReactions to read later.
        /// </summary>
        internal void QueueReaction(in Reaction rule, float amount, Vector3 point, Unit caster, in ActiveEmission source,
            Unit target = null)
        {
            // Cascades discovered inside this frame's emission pass are consumed afterward in queue order;
            // newly created emissions are not revisited until the next frame.
            _reactions.Add(new PendingReaction
            {
                Rule = rule,
                Amount = amount,
                Point = point,
                Caster = caster,
                Source = source,
                Target = target
            });
        }

        // Fire the reactions queued this frame, after the whole pass that produced them.
        private void FireReactions()
        {
            if (_reactions.Count == 0)
            {
                return;
            }
            // Count is re-read on every iteration, so a reaction queued while another is firing is
            // also fired in this loop. Each failure is logged on its own and does not stop the
            // rest.
            for (int i = 0; i < _reactions.Count; i++)
            {
                PendingReaction queued = _reactions[i];
                try
                {
                    SpellReactor.Fire(_runtime, this, queued.Caster, queued.Target, in queued.Source,
                        in queued.Rule, queued.Amount, queued.Point);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogError($"An element reaction failed: {error}");
                }
            }
            _reactions.Clear();
        }

        // Copy the units the last area, beam or strike pass hit.
        internal void CopyStruck(List<Unit> into)
        {
            // The contents belong to whichever StrikeArea, MarkArea or beam pass ran last, so a
            // caller has to copy them before the next query.
            into.Clear();
            into.AddRange(_struck);
        }

        // A reaction's burst, struck as indirect damage.
        internal void StrikeReaction(float3 centre, float radius, in ActiveEmission burst, Unit caster)
        {
            // Indirect scope keeps these hits from queuing kills or cashing nails.
            SpellDamageScope.Indirect++;
            try
            {
                StrikeArea(centre, radius, in burst, caster);
            }
            finally
            {
                SpellDamageScope.Indirect--;
            }
        }

        // One beam frame: sweep the line once, hit every unit that line crossed exactly once, and
        // answer how far the beam may run before a wall ended it.
        internal float StrikeBeam(float3 origin, float3 direction, float reach, in ActiveEmission e)
        {
            // Beam hits count as indirect, so they cannot queue kills or cash nails.
            SpellDamageScope.Indirect++;
            try
            {
                return StrikeBeamOnce(origin, direction, reach, in e);
            }
            finally
            {
                SpellDamageScope.Indirect--;
            }
        }

        /// <summary>
        /// The wall distance is measured first, and the unit sweep is limited to it, so units
        /// behind a wall are not struck. The radius is at least 0.15 and the results are capped at
        /// 64 hits. Each unit is struck once, at its collider's closest point to the sweep centre
        /// at that hit's distance, with a normal facing back along the beam.
        /// </summary>
        private float StrikeBeamOnce(float3 origin, float3 direction, float reach, in ActiveEmission e)
        {
            Unit caster = ResolveCaster(e.CasterSlot);
            if (caster == null || e.SuppressDamage)
            {
                // With no caster, or its damage withheld, the beam still reports its span but strikes nothing.
                return MeasureBeam(origin, direction, reach);
            }
            Vector3 from = origin;
            Vector3 run = ((Vector3)direction).normalized;

            float span = MeasureBeam(origin, direction, reach);
            float radius = math.max(e.HitRadius, 0.15f);
            int found = Physics.SphereCastNonAlloc(from, radius, run, _beamHits, span,
                UnitMask(), QueryTriggerInteraction.Ignore);
            if (found >= _beamHits.Length && !_reportedBeamLimit)
            {
                _reportedBeamLimit = true;
                Plugin.Log.LogWarning($"A beam filled all {_beamHits.Length} of its hit slots. Anything past that"
                    + " was not struck.");
            }
            _struck.Clear();
            for (int i = 0; i < found; i++)
            {
                Collider collider = _beamHits[i].collider;
                if (collider == null)
                {
                    continue;
                }
                Unit target = collider.GetComponentInParent<Unit>();
                if (target == null || _struck.Contains(target) || IsExcluded(target, caster, e.Flags))
                {
                    continue;
                }
                _struck.Add(target);
                Vector3 at = collider.ClosestPoint(from + run * _beamHits[i].distance);
                Strike(target, caster, in e, at, -run);
            }
            return span;
        }

        // The outermost distance a beam covers before geometry stops it; the game's own occlusion
        // mask rather than every collider, since the beam hits units independently in StrikeBeam.
        internal float MeasureBeam(float3 origin, float3 direction, float reach)
        {
            // With no geometry mask the full reach is returned. The test is a thin ray, not a
            // sphere.
            int mask = GeometryMask();
            if (mask == 0)
            {
                return reach;
            }
            if (Physics.Raycast(origin, ((Vector3)direction).normalized, out RaycastHit wall,
                reach, mask, QueryTriggerInteraction.Ignore))
            {
                return wall.distance;
            }
            return reach;
        }

        // Damage one known unit with an emission's own element and mark, through the same exclusion
        // and scope machinery the area paths use, as indirect damage.
        internal void StrikeUnit(Unit target, Unit caster, in ActiveEmission e, Vector3 point)
        {
            SpellDamageScope.Indirect++;
            try
            {
                StrikeUnitOnce(target, caster, in e, point);
            }
            finally
            {
                SpellDamageScope.Indirect--;
            }
        }

        private void StrikeUnitOnce(Unit target, Unit caster, in ActiveEmission e, Vector3 point)
        {
            // The normal points from the unit's position toward the strike point, and falls back
            // to up when the two coincide.
            if (target == null || caster == null || IsExcluded(target, caster, e.Flags))
            {
                return;
            }
            Vector3 away = point - target.transform.position;
            away = away.sqrMagnitude > 1e-06f ? away.normalized : Vector3.up;
            Strike(target, caster, in e, point, away);
        }

        internal static int TargetMask()
        {
            return UnitMask();
        }

        // The nearest living, unprotected, hostile NPC within reach of a point and in clear line of
        // sight of it, optionally filtered further by the caller.
        internal static Unit NearestEnemyInSight(Vector3 centre, float reach, Unit except,
            Func<Unit, bool> accept)
        {
            // The allocating overlap call needs no instance buffer and has no 128 cap. The
            // caller's filter runs before the occlusion ray, so that ray is cast only for accepted
            // candidates.
            Collider[] hits = Physics.OverlapSphere(centre, reach, UnitMask(), QueryTriggerInteraction.Ignore);
            Vector3 eye = centre + Vector3.up * OcclusionLift;
            int occlusionMask = GeometryMask();
            Unit best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i];
                Unit target = collider != null ? collider.GetComponentInParent<Unit>() : null;
                if (target == null || target == except || target.isPlayer || !target.IsAlive
                    || !(target is Npc npc) || npc.IsProtectedNpc
                    || !target.IsHostileTo(FactionIds.Player)
                    || (target.Stats != null && target.Stats.GetStatus(EntityAttributes.NoEnemyAggression) > 0f)
                    || (accept != null && !accept(target))
                    || IsOccluded(eye, collider, occlusionMask))
                {
                    continue;
                }
                float distance = (target.transform.position - centre).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = target;
                }
            }
            return best;
        }

        // A wall between the eye and the collider cancels the hit, so an area spell cannot reach
        // through geometry. Skipped when there is no occlusion layer to occlude with.
        private static bool IsOccluded(Vector3 eye, Collider collider, int occlusionMask)
        {
            // The ray aims at the centre of the collider's bounds. A collider within 0.01 of the
            // eye is never occluded.
            if (occlusionMask == 0)
            {
                return false;
            }
            Vector3 toTarget = collider.bounds.center - eye;
            float distance = toTarget.magnitude;
            if (distance < 0.01f)
            {
                return false;
            }
            return Physics.Raycast(eye, toTarget / distance, distance, occlusionMask);
        }

        // With friendly fire off, a living player is never struck by a player's spell, but the caster
        // is always a valid target: SelfDamage decides whether the hit takes, Spare whether the shot
        // forbids it outright.
        private bool IsExcluded(Unit target, Unit caster, CastFlags flags)
        {
            if (target == null)
            {
                return true;
            }
            if (target == caster)
            {
                return (flags & CastFlags.Spare) != 0 || !Plugin.SelfDamage.Value;
            }
            // Both the target and the caster must be roster players for friendly fire to exclude a
            // hit. An NPC caster or target is never excluded by this rule.
            return !_friendlyFire && IsRosterPlayer(target) && IsRosterPlayer(caster);
        }

        // One diagnostic per resolver: the layer mask the area queries actually use, what the game's
        // own geometry layer is, and which player objects occupy which layers.
        private void ReportTargetingOnce()
        {
            if (_reportedTargeting)
            {
                return;
            }
            // The flag is set before the work, so a failed report is not retried.
            _reportedTargeting = true;
            try
            {
                GameManager manager = StaticInstance<GameManager>.Instance;
                Unit localPlayer = manager != null ? manager.PlayerUnit : null;
                List<Player> roster = manager != null ? manager.Players : null;
                StringBuilder playerLayers = new StringBuilder();
                if (roster != null)
                {
                    for (int i = 0; i < roster.Count; i++)
                    {
                        Unit unit = roster[i] != null ? roster[i].playerUnit : null;
                        playerLayers.Append(i == 0 ? " roster=[" : ", ")
                            .Append(i).Append(':').Append(DescribeLayer(unit));
                    }
                    if (roster.Count > 0)
                    {
                        playerLayers.Append(']');
                    }
                }
                Plugin.Log.LogInfo($"Spell area targeting: query={DescribeMask(UnitMask())} occlusion={DescribeMask(GeometryMask())} localPlayer={DescribeLayer(localPlayer)} "
                    + $"players={(roster != null ? roster.Count : 0)}{playerLayers}");
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not report spell area targeting: " + error.Message);
            }
        }

        /// <summary>
        /// For example, 768 with layer 8 named Player and layer 9 unnamed gives "Player|9". A mask
        /// of -1 lists all 32 layers.
        /// </summary>
        private static string DescribeMask(int mask)
        {
            if (mask == 0)
            {
                return "none";
            }
            StringBuilder builder = new StringBuilder();
            for (int bit = 0; bit < 32; bit++)
            {
                if ((mask & (1 << bit)) == 0)
                {
                    continue;
                }
                string name = LayerMask.LayerToName(bit);
                if (builder.Length > 0)
                {
                    builder.Append('|');
                }
                builder.Append(string.IsNullOrEmpty(name) ? bit.ToString() : name);
            }
            return builder.ToString();
        }

        private static string DescribeLayer(Unit unit)
        {
            if (unit == null)
            {
                return "none";
            }
            int layer = unit.gameObject.layer;
            string name = LayerMask.LayerToName(layer);
            // Invariant culture keeps the formatting fixed whatever the machine's locale.
            return string.Format(global::System.Globalization.CultureInfo.InvariantCulture,
                "{0}({1})", string.IsNullOrEmpty(name) ? "?" : name, layer);
        }

        // Whether a unit is one of this session's own players, so friendly fire can be held off without
        // stopping a player's spell from damaging NPCs. Checks the local player and the roster; monster
        // NPCs and anything unrecognised both come back false, which keeps friendly fire irrelevant to
        // them and lets a spell still hit ordinary wildlife.
        private static bool IsRosterPlayer(Unit unit)
        {
            // Without a GameManager nothing counts as a roster player.
            if (unit == null)
            {
                return false;
            }
            GameManager manager = StaticInstance<GameManager>.Instance;
            if (manager == null)
            {
                return false;
            }
            if (manager.PlayerUnit == unit)
            {
                return true;
            }
            List<Player> roster = manager.Players;
            if (roster == null)
            {
                return false;
            }
            for (int i = 0; i < roster.Count; i++)
            {
                Player player = roster[i];
                if (player != null && player.playerUnit == unit)
                {
                    return true;
                }
            }
            return false;
        }

        private static void SpawnImpact(SpellRuntime runtime, in ActiveEmission source,
            Vector3 point, float radius)
        {
            // A short anchored burst visual at the contact point: it lasts 0.4 seconds, has a
            // scale of at least 0.5 and half the source's voxels (at least 60). Its seed is the
            // source seed XOR'd with a constant, so its pattern differs from the source's.
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Burst,
                Intensity = IntensityCurve.FadeOut,
                Origin = point,
                BirthTime = Time.time,
                Lifetime = 0.4f,
                Scale = math.max(radius, 0.5f),
                Power = source.Power,
                Color = source.Color,
                CoreColor = new float3(1f, 1f, 1f),
                VoxelCount = math.max(source.VoxelCount / 2, 60),
                Seed = source.Seed ^ 0xB5297A4Du
            });
        }

        private static Unit ResolveCaster(int casterSlot)
        {
            GameManager manager = StaticInstance<GameManager>.Instance;
            if (manager == null)
            {
                return null;
            }
            // A slot of zero or less means the local player. Slot n maps to roster entry n-1, so
            // slot 2 reads roster[1], and a slot past the roster gives null.
            if (casterSlot <= 0)
            {
                return manager.PlayerUnit;
            }
            List<Player> roster = manager.Players;
            int slot = casterSlot - 1;
            if (roster == null || slot >= roster.Count)
            {
                return null;
            }
            Player player = roster[slot];
            return player != null ? player.playerUnit : null;
        }

        /// <summary>
        /// Branch is held as an int so FireKills can range-check it before narrowing it to ushort.
        /// </summary>
        private struct PendingKill
        {
            public uint CastSeed;
            public int Branch;
            public int Slot;
            public float3 Point;
            public float3 Direction;
            public float MaxHealth;
            public bool SuppressDamage;
            public int CasterSlot;
            public bool Mine;
            public CastFlags Flags;
        }

        /// <summary>
        /// Holds what SpellReactor.Fire needs once the frame's pass has ended. The target may be
        /// null.
        /// </summary>
        private struct PendingReaction
        {
            public Reaction Rule;
            public float Amount;
            public Vector3 Point;
            public Unit Caster;
            public ActiveEmission Source;
            public Unit Target;
        }
    }
}
