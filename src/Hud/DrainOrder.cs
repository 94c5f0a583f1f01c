namespace UnholyRites.Hud
{
    /// <summary>
    /// How the mana vessel empties.
    /// </summary>
    internal enum DrainOrder
    {
        /// <summary>The liquid drains from the top.</summary>
        Level,

        /// <summary>Burns from the outside in.</summary>
        Spiral,
    }
}
