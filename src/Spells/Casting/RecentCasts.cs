using System;

namespace UnholyRites.Spells.Casting
{
    // Short-lived memory of recently executed casts, keyed by their visual
    // seed, so a later replay of the same cast can recover how it was
    // executed. Entries older than Memory seconds are ignored.
    public static class RecentCasts
    {
        public struct Record
        {
            public uint Seed;
            public int BaseSlot;
            public bool SuppressDamage;
            public int CasterSlot;
            public bool Mine;
            public CastFlags Flags;
            public float At;
        }

        public const float Memory = 60f;

        /// <summary>
        /// 256 records shared across the process; the oldest is overwritten first.
        /// </summary>
        static readonly Record[] Ring = new Record[256];
        static int _next;

        public static void Note(uint seed, int baseSlot, in CastAuthority authority, CastFlags flags, float now)
        {
            Ring[_next] = new Record
            {
                Seed = seed,
                BaseSlot = baseSlot,
                SuppressDamage = authority.SuppressDamage,
                CasterSlot = authority.CasterSlot,
                Mine = authority.Mine,
                Flags = flags,
                At = now
            };
            _next = (_next + 1) % Ring.Length;
        }

        // The most recent cast for this seed, if still inside the memory window.
        public static bool TryGet(uint seed, float now, out Record record)
        {
            // Newest to oldest, so the latest record for a seed wins.
            for (int age = 1; age <= Ring.Length; age++)
            {
                int index = (_next - age + Ring.Length) % Ring.Length;
                Record candidate = Ring[index];
                // At > 0 marks a filled slot, so a cast noted at time 0 is never found. E.g. noted
                // at 100 s, it is found until 160 s, and not once now is back below 100 s.
                if (candidate.At > 0f && candidate.Seed == seed && now - candidate.At <= Memory && now >= candidate.At)
                {
                    record = candidate;
                    return true;
                }
            }
            record = default;
            return false;
        }

        public static void Clear()
        {
            // Zeroing At makes every slot read as empty.
            Array.Clear(Ring, 0, Ring.Length);
            _next = 0;
        }
    }
}
