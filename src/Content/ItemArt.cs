using BepInEx;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib;
using UnityEngine;

namespace UnholyRites.Content
{
    /// <summary>
    /// The inventory art: sprites loaded from the mod's own folder.
    /// </summary>
    internal static class ItemArt
    {
        /// <summary>Under the mod's folder.</summary>
        internal const string Folder = "icons/";

        /// <summary>
        /// <paramref name="file"/> is the file name, extension included.
        /// </summary>
        internal static void Apply(ItemDefinition item, string file)
        {
            if (item == null || Plugin.Behaviour == null)
            {
                return;
            }

            Sprite sprite = ItemTemplates.LoadSprite(Plugin.Behaviour, Folder + file);
            // On a failed load the item keeps its existing artwork.
            if (sprite != null)
            {
                item.artwork = sprite;
            }
        }

        /// <summary>
        /// The file is the part of the key after its first colon, plus <c>.png</c>.
        /// </summary>
        internal static void ApplyForKey(ItemDefinition item, string itemKey)
        {
            // Key "branedor.sulfur.unholy_rites:staff" gives "icons/staff.png". With no colon
            // IndexOf is -1, so the whole key is used.
            int sep = itemKey.IndexOf(':');
            Apply(item, itemKey.Substring(sep + 1) + ".png");
        }

        /// <summary>
        /// "fireball" gives "rune_fireball.png".
        /// </summary>
        internal static string RuneFile(string spellKey) => "rune_" + spellKey + ".png";
    }
}
