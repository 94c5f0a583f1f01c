namespace UnholyRites.Combat
{
    /// <summary>
    /// Which session the cast being performed right now belongs to.
    ///
    /// Available process-wide rather than as a capability of <see cref="Spells.Runtime.SpellRuntime"/>: the
    /// registry of what a broadcast names and the game's shared records resolve in the session the cast
    /// was struck under.
    /// </summary>
    internal static class Session
    {
        /// <summary>
        /// Starts as NoSession, so before a session is set nothing is shared and no name resolves.
        /// </summary>
        internal static ISessionWorld Current { get; set; } = NoSession.Instance;
    }
}
