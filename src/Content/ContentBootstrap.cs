using UnholyRites.Spells;

namespace UnholyRites.Content
{
    /// <summary>
    /// The consumer end of the content library's sealed event.
    /// </summary>
    public static class ContentBootstrap
    {
        /// <summary>
        /// Static, so it lasts for the process: a later sealed event, even after a save is
        /// switched, does nothing.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Runs once per session regardless of how many times the library raises the event.
        /// </summary>
        public static void OnContentSealed()
        {
            if (_reported)
            {
                return;
            }

            _reported = true;

            SpellContent.ReportBuilt();

            // Ordered after ReportBuilt, so a recipe that could not be built has already withdrawn its page.
            RecipePages.Bind();
        }

        /// <summary>
        /// The spells the sample registers.
        /// </summary>
        public static SpellCatalog Catalog { get; } = SpellCatalog.CreateSample();
    }
}
