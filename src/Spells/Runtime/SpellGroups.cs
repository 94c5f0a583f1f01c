namespace UnholyRites.Spells.Runtime
{
    /// <summary>Hands out increasing, nonzero group ids.</summary>
    internal static class SpellGroups
    {
        private static int _last;

        /// <summary>
        /// A new group id; never 0.
        /// </summary>
        internal static int Next()
        {
            _last++;
            // Unchecked wrap past int.MaxValue runs through negatives; zero is skipped.
            if (_last == 0) _last = 1;
            return _last;
        }
    }
}
