namespace UnholyRites.Staves
{
    /// <summary>
    /// The mana-chamber attachment a staff carries.
    /// </summary>
    internal enum ChamberKind
    {
        /// <summary>No chamber: the plain trickle.</summary>
        None,

        /// <summary>A fast refill, held off for a moment after each cast.</summary>
        Resting,

        /// <summary>Pays a shortfall with ammunition.</summary>
        Battery,

        /// <summary>Ammunition spent by other guns becomes mana.</summary>
        Reload,

        /// <summary>A kill refills the staff.</summary>
        Reaping,
    }
}
