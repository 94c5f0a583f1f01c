namespace UnholyRites.Spells.Casting
{
    // A casting participant's role, decided once at the edge and never
    // re-derived deeper in:
    //
    // - Local:      everything, including damage.
    // - Own:        this client's cast, with its damage suppressed.
    // - VisualOnly: another client's cast, shown but dealing no damage.
    // - Replayed:   another client's cast, attributed to its roster slot.
    // - Inherited:  a follow-up that keeps the given damage role and caster.
    public readonly struct CastAuthority
    {
        // _elsewhere: the cast belongs to another client.
        readonly bool _elsewhere;

        CastAuthority(bool suppressDamage, int casterSlot, bool elsewhere)
        {
            SuppressDamage = suppressDamage;
            CasterSlot = casterSlot;
            _elsewhere = elsewhere;
        }

        // Whether this client withholds the cast's damage.
        public bool SuppressDamage { get; }

        // In a replay, the caster's roster index plus one. 0 when unknown.
        public int CasterSlot { get; }

        public bool Mine => !_elsewhere;

        /// <summary>
        /// The zero value means no suppression, slot 0 and not elsewhere, i.e. this client's own
        /// damaging cast; that is why the flag is stored negated.
        /// </summary>
        public static CastAuthority Local => default;
        public static CastAuthority Own => new CastAuthority(true, 0, false);

        // Visual only by construction — its effect belongs to another client.
        public static CastAuthority VisualOnly => new CastAuthority(true, 0, true);

        /// <summary>
        /// Slot is index + 1, e.g. index 0 gives 1, keeping 0 for unknown. A negative index falls
        /// back to VisualOnly.
        /// </summary>
        public static CastAuthority Replayed(int rosterIndex) =>
            rosterIndex < 0
                ? VisualOnly
                : new CastAuthority(false, rosterIndex + 1, true);

        // A follow-up keeping the given damage role and caster slot; mine
        // says whether the cast belongs to this client.
        public static CastAuthority Inherited(bool suppressDamage, int casterSlot, bool mine) =>
            new CastAuthority(suppressDamage, casterSlot, !mine);
    }
}
