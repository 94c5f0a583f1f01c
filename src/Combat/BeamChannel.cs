using PerfectRandom.Sulfur.Core;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnholyRites.Spells.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// A spell that is held rather than released.
    ///
    /// Struck in the aim it had when the key came down, the beam stayed there; every strand had to be
    /// re-aimed by hand until the cast ended. Here the beam is cast once and then only re-pointed.
    /// Pointing is free because the strands are frames in the magic world, so carrying the bend into
    /// the cloud costs nothing and the bend is the same whichever client drew it.
    ///
    /// What the beam reaches is still decided where it is announced, once per tick: a cloud is not
    /// consulted every frame for every figure it holds.
    /// </summary>
    internal sealed class BeamChannel
    {
        /// <summary>
        /// How far below the eye a strand is struck from.
        /// </summary>
        const float BeamDrop = 0.35f;

        /// <summary>
        /// The plan, runtime and resolver are held for the channel's whole life, because every
        /// Drive reads the plan's emissions again.
        /// </summary>
        readonly CastPlan _plan;
        readonly SpellRuntime _runtime;
        readonly SpellHitResolver _hits;

        /// <summary>
        /// The same seed is passed to Frame on every call, so a strand's spread is the same on each
        /// tick and only the aim moves it.
        /// </summary>
        readonly uint _seed;
        readonly int _group;
        readonly CastAuthority _authority;

        CastTarget _aim;
        /// <summary>
        /// Starts at the construction time, so the first Drive at or after that moment strikes at
        /// once.
        /// </summary>
        float _nextTick;

        internal int Figures { get; private set; }
        internal int Ticks { get; private set; }

        /// <summary>
        /// Adds one strand to the runtime per emission, all under one group. Figures counts only
        /// the strands the runtime accepted.
        /// </summary>
        internal BeamChannel(CastPlan plan, SpellRuntime runtime, SpellHitResolver hits, in CastTarget aim,
            uint seed, CastAuthority authority, float now, float voxelDensity)
        {
            _plan = plan;
            _runtime = runtime;
            _hits = hits;
            _seed = seed;
            _authority = authority;
            _aim = aim;
            // One group id for every strand, so AimBeam and RetireGroup reach them all together.
            _group = SpellGroups.Next();
            _nextTick = now;

            for (int i = 0; i < plan.Emissions.Count; i++)
            {
                Emission emission = plan.Emissions[i];
                ProjectileArchetype archetype = emission.Archetype;
                float power = SpellScale.Power(emission.Cost);

                SpellPresentation.Colors(archetype.Element, out float3 colour, out float3 core);

                // The first frame is taken from the aim as it stood when the key came down. Drive
                // replaces it with the current aim.
                Frame(in emission, aim, seed, out float3 origin, out float3 direction, out float reach);
                Basis(direction, out float3 right, out float3 up);

                // Strands are drawn with no damage and no collision. Hits come only from the probe
                // built in Strike on a tick. Strand 0 keeps the cast seed unchanged, and the
                // unchecked product is allowed to wrap.
                var inst = new ActiveEmission
                {
                    Delivery = emission.Delivery.Kind,
                    Element = archetype.Element,
                    Pattern = VoxelPattern.Beam,
                    Intensity = IntensityCurve.FadeOut,

                    Origin = origin,
                    Direction = direction,
                    Right = right,
                    Up = up,
                    ArrivalHeight = reach,

                    Scale = archetype.Scale,
                    BirthTime = now,
                    // A channel has no end of its own; it ends when its caster lets the key go, so the expiry
                    // is left far out rather than measured here.
                    Lifetime = 3600f,
                    Power = power,
                    Color = colour,
                    CoreColor = core,
                    VoxelCount = SpellScale.Voxels(90f, power, voxelDensity),
                    Seed = seed ^ unchecked((uint)(i * 0x9E3779B1)),
                    GroupId = _group,
                    BeamIndex = i,

                    CasterSlot = authority.CasterSlot,
                    LocalCast = authority.Mine,

                    Damage = 0f,
                    Collision = CollisionKind.None,

                    // Enough to stand at the end of a strand and not miss it.
                    HitRadius = math.max(archetype.Scale, 0.2f),
                };

                // A refused add ends the loop, so the later strands are never created.
                if (!runtime.TryAdd(in inst)) break;
                Figures++;
            }
        }

        /// <summary>
        /// Point the held spell again. No cost and no effect: the strands already exist, and one
        /// frame is enough to bend every one of them.
        /// </summary>
        internal void Aim(in CastTarget aim) => _aim = aim;

        /// <summary>
        /// Restrike against the strands as they stand now.
        ///
        /// Other clients are no longer told a beam appeared: where a strand ends is data the cloud already
        /// carries, and each client measures its own copy from that. What is still announced, on the tick,
        /// is a flash for the shot this client caused.
        /// </summary>
        internal void Drive(float now)
        {
            bool ticked = now >= _nextTick;
            if (ticked)
            {
                // Measured from now rather than from the last due time, so a late frame pushes the
                // next tick back instead of firing a burst to catch up. The 0.05 s floor caps a
                // zero or negative interval at 20 ticks a second.
                _nextTick = now + math.max(_plan.BeamArchetype.TickInterval, 0.05f);
                Ticks++;
            }

            // Every strand the runtime accepted is re-framed from the current aim on every frame, so
            // the strands follow the aim between ticks. Emissions past Figures were never created.
            for (int i = 0; i < Figures; i++)
            {
                Emission emission = _plan.Emissions[i];
                Frame(in emission, _aim, _seed, out float3 origin, out float3 direction, out float reach);

                // On a tick the length comes from the strike itself. Between ticks the strand is
                // only measured, and nothing is hit.
                float measured = ticked
                    ? Strike(in emission, origin, direction, reach, now)
                    : _hits.MeasureBeam(origin, direction, reach);

                // The strands rotate in parallel, so a bend is a single plane.
                Basis(direction, out float3 right, out float3 up);
                // The measured length is what the strand is drawn at, so it stops where it meets
                // something.
                _runtime.AimBeam(_group, i, origin, direction, right, up, measured);

                if (ticked)
                {
                    // The flash arrives already positioned. Left to itself it spawned where the player stood,
                    // which on the caster's own machine is under their feet.
                    SpellBeamVfx.Push(origin, origin + direction * measured, emission.Archetype.Element,
                        emission.Archetype.Damage);
                }
            }
        }

        /// <summary>
        /// Stop striking. The strands fade on their own, which reads as the light fading rather than cutting out.
        /// </summary>
        internal void Close() => _runtime.RetireGroup(_group);

        /// <summary>
        /// A strike for a strand that is moving.
        ///
        /// A moving strand is struck directly, where the aim is already known.
        /// </summary>
        float Strike(in Emission emission, float3 origin, float3 direction, float reach, float now)
        {
            // The probe is never added to the runtime. It lives only for this one call to
            // StrikeBeam.
            ProjectileArchetype a = emission.Archetype;

            var probe = new ActiveEmission
            {
                Delivery = emission.Delivery.Kind,
                Element = a.Element,
                Voice = a.Voice,
                Origin = origin,
                Direction = direction,
                BirthTime = now,
                Power = SpellScale.Power(emission.Cost),
                Seed = _seed,
                CastSeed = _seed,
                Flags = _plan.Flags,
                Push = emission.Push,
                Damage = a.Damage,
                HitRadius = math.max(a.Scale, 0.2f),
                Mark = a.Mark,
                MarkAmount = a.MarkAmount,
                MarkOnce = true,
                SuppressDamage = _authority.SuppressDamage,
                CasterSlot = _authority.CasterSlot,
                LocalCast = _authority.Mine,
            };

            return _hits.StrikeBeam(origin, direction, reach, in probe);
        }

        /// <summary>
        /// Where each strand starts and which way it runs for the current aim.
        ///
        /// A straight strand is struck from a little below the eye along the aim; a strand on the ground
        /// either falls from above its point or rises from it.
        /// </summary>
        static void Frame(in Emission emission, in CastTarget aim, uint seed, out float3 origin,
            out float3 direction, out float reach)
        {
            ProjectileArchetype a = emission.Archetype;
            // An archetype with no positive reach falls back to 20 m.
            reach = a.Reach > 0f ? a.Reach : 20f;

            if (emission.Delivery.Kind == DeliveryKind.Forward)
            {
                Basis(aim.Direction, out float3 right, out float3 up);
                // Dropped along the aim's own up vector, not world down, so the offset stays
                // BeamDrop from the eye line at any pitch.
                float3 chest = aim.Origin - up * BeamDrop;
                LaunchFrame frame = CastGeometry.Resolve(emission, chest, aim.Direction, seed);
                origin = frame.Origin;
                direction = frame.Direction;
                return;
            }

            // With no target point, the ground spot is taken 8 m along the aim.
            float3 ground = aim.HasPoint ? aim.Point : aim.Origin + aim.Direction * 8f;
            origin = CastGeometry.ResolveGroundOffset(emission, ground);

            if (emission.Delivery.Kind == DeliveryKind.Descend)
            {
                // The default height is 25 m. Reach is set to the height so the falling strand
                // ends at the ground point.
                float height = emission.Delivery.ArrivalHeight > 0f ? emission.Delivery.ArrivalHeight : 25f;
                origin += new float3(0f, height, 0f);
                direction = new float3(0f, -1f, 0f);
                reach = height;
                return;
            }

            // A column holds still. Rising from the ground is what lets a rotated beam keep its outline while
            // turning: the base stays fixed and only the top moves.
            direction = new float3(0f, 1f, 0f);
        }

        static void Basis(float3 direction, out float3 right, out float3 up)
        {
            // When the direction is vertical the cross product is zero, so right falls back to the
            // x axis. Up is then rebuilt from right and direction, which keeps all three at right
            // angles.
            right = math.normalizesafe(math.cross(direction, math.up()), new float3(1f, 0f, 0f));
            up = math.normalizesafe(math.cross(right, direction), math.up());
        }
    }
}
