using System.Collections.Generic;

namespace UnholyRites.Spells.Casting
{
    // A cast's delayed payloads, addressable by table slot rather than by a
    // local index. Each cast's payloads are registered once, keyed by its
    // program, so the same cast always resolves to the same base slot. The
    // table belongs to one executor; registering the same programs in the
    // same order yields the same bases.
    public sealed class PayloadTable
    {
        public const int MaxEntries = 512;

        public struct Entry
        {
            public PayloadTrigger Trigger;
            public IReadOnlyList<Emission> Emissions;
            public float ChargedCost;
            public int BaseSlot;
        }

        readonly List<Entry> _entries = new List<Entry>();
        readonly Dictionary<string, int> _bases = new Dictionary<string, int>(System.StringComparer.Ordinal);

        public int Count => _entries.Count;
        public bool Overflowed { get; private set; }

        // Registers a cast's payloads once and returns its base slot. 0 means
        // it has none, or the table is full (flagged by Overflowed, never thrown).
        public int Register(CastPlan plan)
        {
            if (plan == null || plan.Payloads.Count == 0)
                return 0;

            // The same program sequence gives the same key and the same base, whatever else the
            // plan holds.
            string key = ProgramKey(plan);
            if (_bases.TryGetValue(key, out int existing))
                return existing; // a second plan of the same cast adds nothing

            // A plan that does not fit whole registers nothing. Smaller ones may still fit, and
            // Overflowed stays set until Clear.
            if (_entries.Count + plan.Payloads.Count > MaxEntries)
            {
                Overflowed = true;
                return 0;
            }

            // Slots are 1-based so 0 means none, e.g. with 3 entries a two-payload plan gets base
            // 4, slots 4 and 5.
            int @base = _entries.Count + 1; // slot = base + local - 1
            for (int i = 0; i < plan.Payloads.Count; i++)
            {
                PayloadPlan payload = plan.Payloads[i];
                _entries.Add(new Entry
                {
                    Trigger = payload.Trigger,
                    Emissions = payload.Emissions,
                    ChargedCost = payload.ChargedCost,
                    BaseSlot = @base
                });
            }
            _bases[key] = @base;
            return @base;
        }

        static string ProgramKey(CastPlan plan)
        {
            var keys = plan.Program;
            var parts = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
                parts[i] = keys[i].Value;
            return string.Join(">", parts);
        }

        public bool TryGet(int slot, out Entry entry)
        {
            if (slot < 1 || slot > _entries.Count)
            {
                entry = default;
                return false;
            }
            entry = _entries[slot - 1];
            return true;
        }

        // The table slot of one of this cast's OWN payloads. 0 when the local
        // slot is unknown or the cast was never registered.
        public static int Resolve(int localSlot, int baseSlot)
        {
            // localSlot is 1-based too: base 4, local 2 gives slot 5.
            return localSlot > 0 && baseSlot > 0 ? baseSlot + localSlot - 1 : 0;
        }

        public void Clear()
        {
            // Bases restart at 1, so a base handed out earlier then addresses whatever registers
            // next.
            _entries.Clear();
            _bases.Clear();
            Overflowed = false;
        }
    }
}
