namespace UnholyRites.Combat
{
    /// <summary>
    /// How deep the code is nested in damage the mod itself deals. Each scope raises its counter
    /// on entry and lowers it on the way out. Main thread only.
    /// </summary>
    internal static class SpellDamageScope
    {
        /// <summary>
        /// Above 0 while the game processes a spell hit, so that damage is not banked again.
        /// </summary>
        internal static int Spell;

        /// <summary>
        /// Above 0 while indirect spell damage is dealt (reaction bursts, beams, nail payouts and
        /// voodoo shares): no kill is queued, no nail is cashed, the game's crusader damage is
        /// skipped and voodoo is not shared again.
        /// </summary>
        internal static int Indirect;
    }
}
