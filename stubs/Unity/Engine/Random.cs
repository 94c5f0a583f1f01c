// Stand-in for the Unity engine: UnityEngine.Random, a real xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        public struct State
        {
            /// <summary>
            /// The four state words are public uints in this stub; Unity keeps the fields of
            /// Random.State private, so code that reads s0 to s3 directly builds only against this
            /// stub.
            /// </summary>
            public uint s0;
            public uint s1;
            public uint s2;
            public uint s3;
        }

        private static State s_State = Seeded(Environment.TickCount);

        private static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        public static void InitState(int seed) { s_State = Seeded(seed); }

        private static uint NextUInt()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        /// <summary>Uniform in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (maxExclusive < minInclusive)
            {
                return minInclusive - (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
            }
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }
    }
}
