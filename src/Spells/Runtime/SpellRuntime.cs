using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnholyRites.Spells.Casting;
using System.Collections.Generic;
using static Unity.Mathematics.math;

namespace UnholyRites.Spells.Runtime
{
    // Expands emissions into voxel instances once per frame for the whole
    // map — per-emission work is a couple of hashes and a trig call.
    // Geometry is a PURE function of (seed, index, age), never of prior
    // state: the local driver regenerates exact positions from its record,
    // and a networked snapshot from an older frame cannot corrupt it.
    // All sizes/heights are in metres.
    public sealed class SpellRuntime : System.IDisposable
    {
        public const int MaxEmissions = 512;
        public const int MaxVoxels = 65536;

        /// <summary>
        /// Allocated once. Only the first _count slots are live, and every removal compacts so live
        /// entries stay contiguous and in insertion order.
        /// </summary>
        NativeArray<ActiveEmission> _emissions;
        int _count;

        public SpellRuntime()
        {
            _emissions = new NativeArray<ActiveEmission>(MaxEmissions, Allocator.Persistent);
        }

        public int ActiveCount => _count;
        public int VoxelCount { get; private set; }

        /// <summary>
        /// When full the emission is refused and nothing is stored.
        /// </summary>
        public bool TryAdd(in ActiveEmission emission)
        {
            if (_count >= MaxEmissions)
                return false;
            _emissions[_count++] = emission;
            return true;
        }

        public void Clear()
        {
            // Only the counts reset; old entries past _count are overwritten by later adds.
            _count = 0;
            VoxelCount = 0;
        }

        public bool TryGet(int index, out ActiveEmission emission)
        {
            if (index < 0 || index >= _count)
            {
                emission = default;
                return false;
            }
            emission = _emissions[index];
            return true;
        }

        /// <summary>
        /// Indices shift on every retire, so an index kept across one may name a different
        /// emission. Out-of-range ones are ignored.
        /// </summary>
        public void Set(int index, in ActiveEmission emission)
        {
            if (index < 0 || index >= _count)
                return;
            _emissions[index] = emission;
        }

        public void RetireAt(int index)
        {
            if (index < 0 || index >= _count)
                return;
            // Shifting down keeps order, so every index above this one drops by one; costs
            // O(count).
            for (int j = index + 1; j < _count; j++)
                _emissions[j - 1] = _emissions[j];
            _count--;
        }

        // ascending holds the indices to drop, in ascending order,
        // so one pass retires many without disturbing the rest.
        public void RetireAll(IReadOnlyList<int> ascending)
        {
            if (ascending == null || ascending.Count == 0)
                return;
            // dst is the next write slot and next the cursor into ascending; survivors keep their
            // order. Indices at or past _count are never reached. A repeated or out-of-order index
            // stalls the cursor, so every index listed after it survives.
            int dst = 0, next = 0;
            for (int i = 0; i < _count; i++)
            {
                if (next < ascending.Count && ascending[next] == i)
                {
                    next++;
                    continue;
                }
                if (dst != i)
                    _emissions[dst] = _emissions[i];
                dst++;
            }
            _count = dst;
        }

        public void Retire(float now)
        {
            int write = 0;
            for (int read = 0; read < _count; read++)
            {
                ActiveEmission emission = _emissions[read];
                // An emission ends once its age reaches Lifetime, e.g. born at 3 s with Lifetime 2
                // s it is dropped from now = 5 s. One whose BirthTime is still ahead has a
                // negative age and survives.
                if (now - emission.BirthTime >= emission.Lifetime)
                    continue; // expired — dropping it is the release
                if (write != read)
                    _emissions[write] = _emissions[read];
                write++;
            }
            _count = write;
        }

        public bool HasFollowers
        {
            get
            {
                for (int i = 0; i < _count; i++)
                    if (_emissions[i].FollowsCaster)
                        return true;
                return false;
            }
        }

        public void MoveFollowers(float3 origin)
        {
            // Only Origin moves. Positions are derived from Origin each frame, so the whole
            // pattern follows at once.
            for (int i = 0; i < _count; i++)
                if (_emissions[i].FollowsCaster)
                {
                    ActiveEmission emission = _emissions[i];
                    emission.Origin = origin;
                    _emissions[i] = emission;
                }
        }

        // A held beam follows the caster every frame.
        // reach rides in ArrivalHeight for beams (its meaning elsewhere).
        public void AimBeam(int groupId, int beamIndex, float3 origin,
                            float3 direction, float3 right, float3 up, float reach)
        {
            // Stops at the first match, so there is one beam per (groupId, beamIndex). With no
            // match nothing changes.
            for (int i = 0; i < _count; i++)
                if (_emissions[i].GroupId == groupId && _emissions[i].BeamIndex == beamIndex)
                {
                    ActiveEmission emission = _emissions[i];
                    emission.Origin = origin;
                    emission.Direction = direction;
                    emission.Right = right;
                    emission.Up = up;
                    emission.ArrivalHeight = reach;
                    _emissions[i] = emission;
                    return;
                }
        }

        // Ends one activation's voxels wherever they are (held beams).
        public void RetireGroup(int groupId)
        {
            // GroupId 0 is never matched, so ungrouped emissions leave only through the other
            // retire paths.
            if (groupId == 0)
                return;
            int write = 0;
            for (int read = 0; read < _count; read++)
            {
                ActiveEmission emission = _emissions[read];
                if (emission.GroupId == groupId)
                    continue;
                if (write != read)
                    _emissions[write] = _emissions[read];
                write++;
            }
            _count = write;
        }

        // Buckets the drawable voxels by shape so the renderer can draw each
        // shape with one cheap instanced call. Counts are compacted into
        // contiguous ranges in-place (stable within a shape), which keeps the
        // output dense and costs no per-frame heap churn.
        //
        // ranges has one slot per group in groupOfPattern's ordering; it is
        // cleared here on every call and filled with each group's Start and
        // Count.
        public int BuildVoxels(NativeArray<VoxelInstance> output, float now,
                               int[] groupOfPattern, VoxelRange[] ranges)
        {
            // Cleared first so an empty frame hands the renderer zero ranges, not last frame's.
            for (int ri = 0; ri < ranges.Length; ri++)
                ranges[ri] = default;

            if (_count == 0)
            {
                VoxelCount = 0;
                return 0;
            }
            // Later emissions lose voxels first when the buffer is full, e.g. capacity 100 with
            // counts 60 then 70 draws 60 and 40, and a third draws 0.
            int capacity = min(output.Length, MaxVoxels);
            int total = 0;

            // Pass 1: per-emission draw count, clamped to remaining buffer.
            for (int i = 0; i < _count; i++)
            {
                ActiveEmission emission = _emissions[i];
                int roomLeft = capacity - total;
                // Hidden until the projectile's own clock reaches it: the
                // first interval after a snapshot has no tick to show yet.
                bool waiting = now < emission.BirthTime;
                // DrawCount and WriteOffset are stored into the emission because the job reads
                // only the emission array.
                emission.DrawCount = waiting || roomLeft <= 0 ? 0 : min(emission.VoxelCount, roomLeft);
                total += emission.DrawCount;
                _emissions[i] = emission;
                if (emission.DrawCount > 0)
                {
                    int g = GroupOf(groupOfPattern, ranges.Length, emission.Pattern);
                    ranges[g].Count += emission.DrawCount;
                }
            }
            VoxelCount = total;
            if (total == 0)
                return 0;

            // Prefix sums: starting offset per group, then each emission's
            // write offset inside it (shared by all of its draws).
            int acc = 0;
            // Example: group counts 30, 0, 50 give starts 0, 30, 30.
            for (int ri = 0; ri < ranges.Length; ri++)
            {
                ranges[ri].Start = acc;
                acc += ranges[ri].Count;
            }
            // Emissions in list order get consecutive slices of their group, which is what keeps
            // order stable within a shape.
            for (int i = 0; i < _count; i++)
            {
                ActiveEmission emission = _emissions[i];
                if (emission.DrawCount <= 0)
                    continue;
                int g = GroupOf(groupOfPattern, ranges.Length, emission.Pattern);
                emission.WriteOffset = ranges[g].Start;
                ranges[g].Start += emission.DrawCount;
                _emissions[i] = emission;
            }
            // Rewind Start so each range is again its write cursor.
            for (int ri = 0; ri < ranges.Length; ri++)
                ranges[ri].Start -= ranges[ri].Count;

            // Pass 2: expand into the shape-sorted output.
            var job = new ExpandJob
            {
                emissions = _emissions,
                output = output,
                now = now
            };
            // Completed before returning, so the caller can read output and change emissions
            // straight away; eight emissions per work batch.
            var handle = job.Schedule(_count, 8);
            handle.Complete();
            return total;
        }

        // Defensive: a pattern count beyond the caller's group map never
        // panics — unmapped patterns collapse into group 0.
        static int GroupOf(int[] groupOfPattern, int groupCount, VoxelPattern pattern)
        {
            int p = (int)pattern;
            if (groupOfPattern == null || p < 0 || p >= groupOfPattern.Length)
                return 0;
            int g = groupOfPattern[p];
            // An out-of-range group also lands in 0. Both passes call this, so counts and offsets
            // agree.
            return g < 0 || g >= groupCount ? 0 : g;
        }

        public void Dispose()
        {
            if (_emissions.IsCreated)
                _emissions.Dispose();
        }

        // Shared by BuildVoxels and the collision query: where an emission
        // is at a given age.
        public static float3 Evaluate(in ActiveEmission e, float age)
        {
            switch (e.Delivery)
            {
                case DeliveryKind.Anchored: return e.Origin;
                // Falls from ArrivalHeight above Origin and lands at age ArrivalDelay along 1 −
                // s², e.g. 4 m, 2 s delay, age 1 s is 3 m up. A non-positive delay lands at once.
                case DeliveryKind.Descend:
                    if (e.ArrivalDelay <= 0f) return e.Origin;
                    float s = saturate(age / e.ArrivalDelay);
                    return e.Origin + new float3(0, e.ArrivalHeight * (1f - s * s), 0);
                default: return EvaluateProjectile(e, age);
            }
        }

        static float3 EvaluateProjectile(in ActiveEmission e, float age)
        {
            // Speed is metres per second along Direction only when Direction is unit length.
            float3 travel = e.Direction * (e.Speed * age);
            switch (e.Motion)
            {
                case MotionKind.Arc:
                    // The downward term grows with age squared, e.g. at 0.5 s it sits 1.225 m
                    // below the straight path.
                    return e.Origin + travel + new float3(0f, -9.8f, 0f) * (0.5f * age * age);
                case MotionKind.Spiral:
                {
                    // 2.2 turns per second on a 0.55 m circle around the path.
                    sincos(age * 2.2f * 2f * PI, out float sn, out float cs);
                    return e.Origin + travel + (e.Right * cs + e.Up * sn) * 0.55f;
                }
                case MotionKind.Orbit:
                {
                    // 0.9 turns per second on a 2.2 m circle, advancing at a fifth of the speed.
                    sincos(age * 0.9f * 2f * PI, out float sn, out float cs);
                    return e.Origin + travel * 0.2f + (e.Right * cs + e.Up * sn) * 2.2f;
                }
                case MotionKind.Homing:
                    // expander has no live target; the collision query is what tracks it
                    return e.Origin + travel;
            }
            return e.Origin + travel;
        }

        struct ExpandJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<ActiveEmission> emissions;
            /// <summary>
            /// The parallel-write restriction is lifted because the prefix sums give each emission
            /// a disjoint slice [WriteOffset, WriteOffset + DrawCount).
            /// </summary>
            [NativeDisableParallelForRestriction]
            [WriteOnly]
            public NativeArray<VoxelInstance> output;
            public float now;

            /// <summary>
            /// Shared cut: voxels with u2 above it (about 28%) are sparks in Sigil and Rise, and
            /// Closing starts at this fraction of life.
            /// </summary>
            const float CloseStart = 0.72f;

            public void Execute(int index)
            {
                ActiveEmission e = emissions[index];
                if (e.DrawCount <= 0)
                    return;

                // Never negative here: pass 1 zeroed DrawCount for emissions not yet born at this
                // same now.
                float age = now - e.BirthTime;
                float3 origin = SpellRuntime.Evaluate(e, age);
                // A non-positive Lifetime reads as fully spent.
                float life = e.Lifetime > 0f ? saturate(age / e.Lifetime) : 1f;

                // BuildUp climbs from 0.35 at birth to 1.5 at the end (about 0.64 at half life).
                // Other curves hold 1 until 70% of life, then fade to 0.
                float pulse = e.Intensity == IntensityCurve.BuildUp
                    ? 0.35f + 1.15f * life * life
                    : 1f - smoothstep(0.7f, 1f, life);
                // A non-positive GrowDuration means fully grown from the start.
                float grow = e.GrowDuration > 0f ? saturate(age / e.GrowDuration) : 1f;

                for (int v = 0; v < e.DrawCount; v++)
                {
                    // The streams depend only on (Seed, v), so a voxel keeps its identity every
                    // frame. Trimming DrawCount drops only the highest indices without moving the
                    // rest.
                    float u0 = CastGeometry.Hash01(e.Seed, v, 0);
                    float u1 = CastGeometry.Hash01(e.Seed, v, 1);
                    float u2 = CastGeometry.Hash01(e.Seed, v, 2);
                    float u3 = CastGeometry.Hash01(e.Seed, v, 3);

                    float3 offset;
                    float brightness = 1f;
                    switch (e.Pattern)
                    {
                        case VoxelPattern.Sigil:
                            offset = Sigil(e, v, u0, u1, u2, u3, age, grow, out brightness);
                            break;
                        case VoxelPattern.Converge:
                            offset = Converge(e, u0, u1, u2, u3, age, out brightness);
                            break;
                        case VoxelPattern.Beam:
                            offset = Beam(e, u0, u1, u2, u3, age, out brightness);
                            break;
                        case VoxelPattern.Column:
                            offset = Column(e, u0, u1, u2, age, grow, out brightness);
                            break;
                        case VoxelPattern.Burst:
                            offset = Burst(e, u0, u1, u2, life, out brightness);
                            break;
                        case VoxelPattern.Rise:
                            offset = Rise(e, u0, u1, u2, u3, age, grow, life, out brightness);
                            break;
                        case VoxelPattern.Wisp:
                            offset = Wisp(e, u0, u1, u2, u3, age, life, out brightness);
                            break;
                        default:
                            offset = Ball(e, u0, u1, u2, u3, age);
                            break;
                    }

                    // Random uses stream 7, apart from streams 0 to 3 above. Voxel size spans 0.09
                    // to 0.14 of Scale.
                    output[e.WriteOffset + v] = new VoxelInstance
                    {
                        Position = origin + offset,
                        Offset = offset,
                        Color = e.Color * (pulse * brightness),
                        CoreColor = e.CoreColor * (pulse * brightness),
                        Scale = e.Scale * (0.09f + 0.05f * u2),
                        Random = CastGeometry.Hash(e.Seed, v, 7)
                    };
                }
            }

            // Swirling ball, roughly inside emission scale.
            static float3 Ball(in ActiveEmission e, float u0, float u1, float u2, float u3, float age)
            {
                // y uniform in [−1, 1] with ring = sqrt(1 − y²) spreads directions evenly over the
                // sphere. The cube root of u2 fills its volume evenly out to Scale.
                float y = 2f * u1 - 1f;
                float ring = sqrt(max(0f, 1f - y * y));
                float drift = (u3 - 0.5f) * 2.4f;
                sincos(u0 * 2f * PI + age * drift, out float sn, out float cs);
                float reach = e.Scale * pow(max(u2, 1e-4f), 1f / 3f);
                return new float3(reach * ring * cs, reach * y, reach * ring * sn);
            }

            // Flat rings hanging at a fixed height, gently spinning. Outer
            // rings are still growing in while the inner ones are already
            // drawing — the sigil visibly builds up instead of popping in.
            const float Rings = 4f;
            const float RingLag = 0.18f;
            const float WaveRise = 0.35f;

            static float3 Sigil(in ActiveEmission e, int v, float u0, float u1, float u2,
                                float u3, float age, float grow, out float brightness)
            {
                // An even split of the voxels between the rings.
                float ring = floor(u0 * Rings);
                // Ring radii step by a quarter of Scale: 0.25, 0.5, 0.75, 1.
                float t = (ring + 1f) / Rings;
                // Ring r starts at grow 0.18·r and is full 0.35 later, e.g. ring 3 from 0.54 to
                // 0.89. Until then it is dark and collapsed at the centre.
                float arrived = saturate((grow - ring * RingLag) / WaveRise);
                brightness = arrived;
                float radius = e.Scale * t * arrived;
                float span = u1 * 2f * PI;
                // Neighbouring rings spin opposite ways at 0.5 rad/s.
                float phase = ring % 2f == 0f ? 1f : -1f;
                float angle = span + age * 0.5f * phase;
                if (u2 > CloseStart) // the sparks drift in to the centre
                {
                    // Sparks snap to six spokes, from 0.15 Scale outward.
                    angle = floor(u1 * 6f) / 6f * 2f * PI + age * 0.5f * phase;
                    radius = e.Scale * arrived * (0.15f + u3 * t);
                }
                sincos(angle, out float sn, out float cs);
                float height = 0.05f + u3 * 0.12f;
                return new float3(radius * cs, height, radius * sn);
            }

            static float Closing(in ActiveEmission e, float life)
            {
                // 0 until 72% of life, rising smoothly to 1 at its end.
                return e.Intensity == IntensityCurve.BuildUp
                    ? 0f
                    : smoothstep(CloseStart, 1f, life);
            }

            // Rising columns of light. BuildUp never closes; the other curves
            // pull the columns in over the end of their life.
            static float3 Rise(in ActiveEmission e, float u0, float u1, float u2, float u3,
                               float age, float grow, float life, out float brightness)
            {
                sincos(u1 * 2f * PI + age * 0.22f, out float sn, out float cs);
                float close = Closing(e, life);
                if (u2 > CloseStart) // the sparks drift in over the close
                {
                    // Sparks circle at 0.9 to 1.02 Scale, pulled in by up to 88% at the close.
                    float reach = e.Scale * grow * (0.9f + u3 * 0.12f) * (1f - close * 0.88f);
                    float height = 0.06f + u0 * 0.1f;
                    brightness = 1.2f;
                    return new float3(reach * cs, height, reach * sn);
                }
                // core spans 0 to 1 over the non-spark voxels. Squaring it packs most columns near
                // the centre, and inner ones climb higher, up to 1.5 Scale.
                float core = u2 / CloseStart;
                float spread = e.Scale * grow * core * core * (1f - close * 0.75f);
                float period = 1.1f + u3 * 1.3f;
                // Each column loops on its own 1.1–2.4 s period, staggered by u0. The close pushes
                // climb up by as much as 0.55, so columns finish high and dim.
                float climb = saturate(frac((age + u0 * period) / period) + close * 0.55f);
                float rise = climb * e.Scale * (1.5f - core);
                float fade = 1f - climb;
                // Inner columns are brighter: 2.6 at the centre down to 0.7 at the rim, before the
                // fade.
                brightness = fade * fade * (0.7f + 1.9f * (1f - core));
                return new float3(spread * cs, rise, spread * sn);
            }

            // Thin wisps that wander upward, each born at a random offset
            // into its interval so they read as continuous. Once GrowDuration
            // has passed, no new wisp starts; the ones climbing finish.
            static float3 Wisp(in ActiveEmission e, float u0, float u1, float u2, float u3,
                               float age, float life, out float brightness)
            {
                // Period spans 2.2–4.6 s. Starts are spread over GrowDuration, or over one period
                // when it is not set.
                float period = 2.2f + u3 * 2.4f;
                float total = e.GrowDuration > 0f ? e.GrowDuration : period;
                float local = age - u0 * total;
                float rise;
                if (local < 0f)
                {
                    brightness = 0f;
                    return float3.zero;
                }
                rise = frac(local / period);

                float height = e.Scale * (0.12f + u2 * 0.8f);
                float sway = sin(age * 0.9f + u0 * 2f * PI) * 0.55f * rise;
                sincos(u1 * 2f * PI + rise * 1.5f + sway, out float sn, out float cs);

                // They fade in quickly at the base and out as they climb.
                float radius = height * (1f + rise * 0.5f);
                float lift = rise * e.Scale * 2.3f;
                // e.g. halfway up, fade is 0.25 and brightness 0.675.
                float fade = smoothstep(0f, 0.1f, rise) * (1f - rise) * (1f - rise);
                brightness = fade * 2.7f;
                // age − rise·period is when the current climb began. E.g. GrowDuration 3 s, period
                // 2.5 s, u0 0.4: climbs start at 1.2 s and 3.7 s, so the second stays dark while
                // the first runs to 3.7 s.
                if (e.GrowDuration > 0f && age - rise * period >= e.GrowDuration)
                    brightness = 0f;
                return new float3(radius * cs, lift, radius * sn);
            }

            // Motes spiral inward and vanish at the centre.
            static float3 Converge(in ActiveEmission e, float u0, float u1, float u2, float u3,
                                   float age, out float brightness)
            {
                float period = 1.1f + u3 * 1.4f;
                // p runs 0 to 1 per cycle. Radius shrinks from 0.7–1.3 Scale to zero while height
                // drops to 0.1 m.
                float p = frac((age + u0 * period) / period);
                float reach = e.Scale * (1f - p) * (0.7f + u2 * 0.6f);
                float height = (1f - p) * (1f - p) * e.Scale * 0.9f + 0.1f;
                sincos(u1 * 2f * PI + p * 6f, out float sn, out float cs);
                // Brightness is 0 at p = 0, so the wrap from the centre back to the rim is unseen.
                brightness = smoothstep(0f, 0.25f, p) * (0.4f + 0.6f * p);
                return new float3(reach * cs, height, reach * sn);
            }

            // Expanding shell away from the origin, mostly upward. It is
            // driven by life rather than age, so its reach stays bounded by
            // the emission's scale.
            static float3 Burst(in ActiveEmission e, float u0, float u1, float u2, float life, out float brightness)
            {
                // reach here is the vertical component of direction, from −0.15 to 1, so about 13%
                // of voxels head below horizontal.
                float reach = lerp(-0.15f, 1f, u1);
                float ring = sqrt(max(0f, 1f - reach * reach));
                sincos(u0 * 2f * PI, out float sn, out float cs);
                // sqrt(life) makes the shell race out early, reaching 0.55–1.2 Scale at the end
                // while brightness falls linearly from 1.8.
                float distance = e.Scale * sqrt(life) * (0.55f + u2 * 0.65f);
                brightness = (1f - life) * 1.8f;
                return new float3(distance * ring * cs, distance * reach * 0.55f, distance * ring * sn);
            }

            // Narrow cylinder along the aim axis, widening toward its far end;
            // brightest near the axis.
            static float3 Beam(in ActiveEmission e, float u0, float u1, float u2, float u3, float age,
                               out float brightness)
            {
                // Length is ArrivalHeight, the reach AimBeam stores.
                float dist = u0 * e.ArrivalHeight;
                sincos(u1 * 2f * PI + age * (5f + u2 * 7f), out float sn, out float cs);
                // Widens from 0.25 Scale at the caster to Scale at the far end; the max guards a
                // zero length.
                float taper = e.Scale * (0.25f + 0.75f * (dist / max(e.ArrivalHeight, 1e-3f)));
                float reach = taper * (0.15f + u3 * 0.85f);
                // Runs from about 1.27 nearest the axis to 0.5 at the rim.
                brightness = 0.5f + 0.9f * (1f - reach / max(taper, 1e-3f));
                return e.Direction * dist + e.Right * (reach * cs) + e.Up * (reach * sn);
            }

            // Pillar lifting to arrival height from the caster, with bright
            // core points that glint — reads as awakening, not a static beam.
            static float3 Column(in ActiveEmission e, float u0, float u1, float u2, float age,
                                 float grow, out float brightness)
            {
                float core = u1 * u1; // biased toward the base
                // Scaled by grow, so the pillar lifts to ArrivalHeight as it grows.
                float height = core * e.ArrivalHeight * grow;
                // Narrows to 0.35 of its base width at the top, dimming with it from 1.2 to about
                // 0.71.
                float taper = 1f - 0.65f * core;
                float reach = e.Scale * taper * (0.35f + u2 * 0.5f);
                sincos(u0 * 2f * PI + age * 2.2f, out float sn, out float cs);
                brightness = 0.45f + 0.75f * taper;
                return new float3(reach * cs, height, reach * sn);
            }
        }
    }
}
