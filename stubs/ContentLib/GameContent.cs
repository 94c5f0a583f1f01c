// Stand-in for the content library plug-in: putting built content into the game's own registries.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// The joins between the manifest and the game: ids, the item database, the enchanting item.
    /// Recipes get ids only; the stand-in game has no crafting station to list them at.
    /// </summary>
    internal static class GameContent
    {
        /// <summary>Ids for library content lie above the game's own, in the top quarter of the range.</summary>
        private const int FirstLibraryId = 0xC000;

        /// <summary>Recipe ids for library content start here, far above the game's own.</summary>
        private const int FirstLibraryRecipeId = 0x40000000;

        private static readonly HashSet<ushort> AssignedItemIds = new HashSet<ushort>();
        private static readonly HashSet<int> AssignedRecipeIds = new HashSet<int>();

        /// <summary>
        /// An id from the key's hash, so the same key gets the same id in every session and saves
        /// keep pointing at it; a taken id moves on to the next free one.
        /// </summary>
        internal static ItemId AssignItemId(string key)
        {
            ItemDatabase database = Database();
            int span = 0x10000 - FirstLibraryId;
            int slot = (int)(Fnv1a(key) % (uint)span);
            for (int tries = 0; tries < span; tries++, slot = (slot + 1) % span)
            {
                var id = new ItemId((ushort)(FirstLibraryId + slot));
                if (!AssignedItemIds.Contains(id.value) && (database == null || database[id] is null))
                {
                    AssignedItemIds.Add(id.value);
                    return id;
                }
            }
            throw new InvalidOperationException("no item id is left for library content");
        }

        /// <summary>Adds the item to the game's item database, so lookups by id find it.</summary>
        internal static void RegisterItem(string key, ItemDefinition item)
        {
            ItemDatabase database = Database();
            if (database == null)
            {
                throw new InvalidOperationException("the game's item database is not loaded");
            }
            database.GetRawList().Add(item);
        }

        /// <summary>
        /// Links the enchantment to the item that carries it: using that item on another inscribes
        /// it, and a save restores it through the item's id.
        /// </summary>
        internal static void RegisterEnchantment(string key, EnchantmentDefinition enchantment, ItemDefinition carrier)
        {
            carrier.enchantment = enchantment;
        }

        /// <summary>Gives the recipe a stable id of its own; whether the active save knows it is the game's record.</summary>
        internal static RecipeData RegisterRecipe(string key, RecipeData recipe, bool knownFromStart)
        {
            if (recipe == null)
            {
                throw new InvalidOperationException("the builder returned no recipe");
            }
            int slot = (int)(Fnv1a(key) & 0x3FFFFFFF);
            while (!AssignedRecipeIds.Add(FirstLibraryRecipeId + slot))
            {
                slot = (slot + 1) & 0x3FFFFFFF;
            }
            recipe.id = new RecipeId(FirstLibraryRecipeId + slot);
            return recipe;
        }

        private static ItemDatabase Database()
        {
            AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
            return loading != null ? loading.itemDatabase : null;
        }

        private static uint Fnv1a(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
