/*
 * Turns one emission of a cast into a launch position and direction, or a ground position, from
 * the cast's origin, aim and seed. Resolve builds an orthonormal frame around the aim, offsets it
 * by the emission's place in its formation, then rebuilds the frame around the final direction.
 * Spread is the only formation that draws on the seed, through Hash01, so equal inputs give equal
 * results on every client. No state is kept between calls.
 */
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace UnholyRites.Spells.Casting
{
    // Deterministic shared state. Every client must resolve a cast identically
    // from its seed and its committed aim.
    public static class CastGeometry
    {
        public static LaunchFrame Resolve(in Emission emission, float3 origin, float3 aimDirection, uint castSeed)
        {
            // A zero aim falls back to +Z, so the basis below always has a direction to work from.
            float3 dir = normalizesafe(aimDirection, new float3(0, 0, 1));
            BuildBasis(dir, out float3 right, out float3 up);

            var frame = new LaunchFrame { Origin = origin, Direction = dir, Right = right, Up = up };
            int index = emission.FormationIndex;
            // A count of zero or less is treated as one emission.
            int count = emission.FormationCount > 0 ? emission.FormationCount : 1;

            switch (emission.Formation)
            {
                case FormationKind.Single:
                    if (count > 1)
                    {
                        // Emissions spread evenly from -1 to 1 across the row: with count 3,
                        // indices 0, 1 and 2 give u of -1, 0 and 1, so origins sit 0.28 left,
                        // centred and 0.28 right, each aim tilted 0.05 along right.
                        float u = ((float)index / (count - 1)) * 2f - 1f;
                        frame.Origin = origin + right * (u * 0.28f);
                        frame.Direction = normalizesafe(dir + right * (u * 0.05f), dir);
                    }
                    break;
                case FormationKind.Spread:
                {
                    // Two hashes per index give a seed-fixed jitter of up to 0.14 along right and
                    // up, so the spread is repeatable for a given seed.
                    float du = Hash01(castSeed, index, 0) * 2f - 1f;
                    float dv = Hash01(castSeed, index, 1) * 2f - 1f;
                    frame.Direction = normalizesafe(dir + right * (du * 0.14f) + up * (dv * 0.14f), dir);
                    break;
                }
                case FormationKind.Ring:
                {
                    // Angles step by index/count of a full turn, so the last emission never lands
                    // on the first; all sit 1.1 from the aim axis.
                    sincos(count > 1 ? ((float)index / count) * 2f * PI : 0f,
                        out float sn, out float cs);
                    frame.Origin = origin + (right * cs + up * sn) * 1.1f;
                    break;
                }
                case FormationKind.Spiral:
                {
                    // t runs from 0 to 1 over two full turns, with the radius growing from 0.35 to
                    // 1.25 while the origin moves up to 1.5 forward.
                    float t = count > 1 ? (float)index / (count - 1) : 0f;
                    sincos(t * 4f * PI, out float sn, out float cs);
                    float radius = 0.35f + t * 0.9f;
                    frame.Origin = origin + (right * cs + up * sn) * radius + dir * (t * 1.5f);
                    break;
                }
            }

            // The basis is rebuilt because Single and Spread change the direction, and right and
            // up must stay perpendicular to it.
            BuildBasis(frame.Direction, out frame.Right, out frame.Up);
            return frame;
        }

        // World position for emission index of count, laid out on the
        // ground plane around anchor, for grounded spawns.
        public static float3 ResolveGroundOffset(in Emission emission, float3 anchor)
        {
            int index = emission.FormationIndex;
            int count = emission.FormationCount > 0 ? emission.FormationCount : 1;
            // A single emission spawns exactly on the anchor.
            if (count <= 1)
                return anchor;

            const float PlaneRadius = 1.6f;
            const float Jitter = 0.35f;
            const float SigilRadius = 1.7f;
            const float ExpandingRingBase = 0.9f;
            const float ExpandingRingSpan = 1.8f;
            const float RingPrecession = 2.399963f;
            const uint JitterSeed = 2654435769u;
            float3 side = new float3(1, 0, 0);
            float3 fwd = new float3(0, 0, 1);

            float sn, cs, radius;
            switch (emission.Formation)
            {
                case FormationKind.Ring:
                    sincos(((float)index / count) * 2f * PI, out sn, out cs);
                    radius = PlaneRadius;
                    return anchor + (side * cs + fwd * sn) * radius;

                case FormationKind.Spiral:
                    sincos(((float)index / count) * 2f * PI, out sn, out cs);
                    radius = ExpandingRingBase + ((float)index / count) * ExpandingRingSpan;
                    return anchor + (side * cs + fwd * sn) * radius;

                default:
                {
                    // The last index reaches SigilRadius; the square root spaces points more
                    // evenly across the disc than a linear radius would.
                    float t = count > 1 ? (float)index / (count - 1) : 0f;
                    sincos(index * RingPrecession, out sn, out cs);
                    float r = SigilRadius * sqrt(t);
                    // The jitter uses a fixed seed, so the layout is the same for every cast.
                    float jx = (Hash01(JitterSeed, index, 0) * 2f - 1f) * Jitter;
                    float jz = (Hash01(JitterSeed, index, 1) * 2f - 1f) * Jitter;
                    float lx = cs * r + jx;
                    float lz = sn * r + jz;
                    return anchor + (side * lx + fwd * lz);
                }
            }
        }

        public static void BuildBasis(float3 forward, out float3 right, out float3 up)
        {
            // Near-vertical forwards switch the reference to X so the cross product never
            // collapses to zero.
            float3 reference = abs(forward.y) > 0.99f ? new float3(1, 0, 0) : new float3(0, 1, 0);
            right = normalizesafe(cross(reference, forward), new float3(1, 0, 0));
            up = cross(forward, right);
        }

        // Stateless integer hash.
        public static uint Hash(uint seed, int a, int b)
        {
            int x = (int)seed ^ (a * 747796405) ^ (int)(b * 2891336453L);
            int y = (x ^ (int)((uint)x >> 15)) * -2048144777;
            int z = (y ^ (int)((uint)y >> 13)) * -1028477379;
            return (uint)(z ^ (int)((uint)z >> 16));
        }

        public static float Hash01(uint seed, int a, int b)
        {
            // The low 24 bits are divided by their maximum, so the result lies in 0 to 1
            // inclusive.
            return (Hash(seed, a, b) & 0xFFFFFFu) / 16777215f;
        }
    }
}
