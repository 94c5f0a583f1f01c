// Stand-in for the content library plug-in: the manifest that builds the declared content and answers for it.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// What was built from the declarations. The manifest seals when a save is loaded: the builders
    /// run once, items first, then enchantments, then recipes (which may look up built items), and
    /// Sealed is raised. Each later save load raises Sealed again without building anything.
    /// </summary>
    public static class ContentManifest
    {
        /// <summary>Ids for library content lie above the game's own, in the top quarter of the range.</summary>
        private const int FirstItemId = 0xC000;

        /// <summary>Recipe ids for library content start here, far above the game's own.</summary>
        private const int FirstRecipeId = 0x40000000;

        private static readonly Dictionary<string, ItemDefinition> ItemsByKey
            = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<ItemId, string> KeysByItemId = new Dictionary<ItemId, string>();
        private static readonly Dictionary<string, EnchantmentDefinition> EnchantmentsByKey
            = new Dictionary<string, EnchantmentDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<EnchantmentDefinition, string> KeysByEnchantment
            = new Dictionary<EnchantmentDefinition, string>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<string, RecipeData> RecipesByKey
            = new Dictionary<string, RecipeData>(StringComparer.Ordinal);

        /// <summary>True once the builders have run.</summary>
        public static bool IsSealed { get; private set; }

        /// <summary>
        /// The library hit a fault of its own (not a builder's); it then never seals and refuses
        /// further declarations.
        /// </summary>
        public static bool IsFaulted { get; private set; }

        /// <summary>Raised on every seal, the first one and each later save load. Not replayed.</summary>
        public static event Action Sealed;

        /// <summary>
        /// What the library does when a save is loaded. The first call builds every declaration and
        /// registers it with the game; every call puts the entries into the game's tables and texts
        /// and raises Sealed.
        /// </summary>
        internal static void Seal()
        {
            if (IsFaulted)
            {
                return;
            }
            try
            {
                if (!IsSealed)
                {
                    Build();
                    IsSealed = true;
                    ContentLog.Info($"Manifest sealed: {ItemsByKey.Count} items, {EnchantmentsByKey.Count} enchantments, "
                                    + $"{RecipesByKey.Count} recipes.");
                }
                ContentLoot.Place();
                ContentTexts.Publish();
            }
            catch (Exception ex)
            {
                IsFaulted = true;
                ContentLog.Error("Faulted: " + ex);
                return;
            }

            foreach (Action handler in Sealed?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    ContentLog.Error("A Sealed handler threw: " + ex);
                }
            }
        }

        public static bool TryGetItem(string key, out ItemDefinition item)
        {
            item = null;
            return key != null && ItemsByKey.TryGetValue(key, out item);
        }

        public static bool TryGetEnchantment(string key, out EnchantmentDefinition enchantment)
        {
            enchantment = null;
            return key != null && EnchantmentsByKey.TryGetValue(key, out enchantment);
        }

        /// <summary>The registered recipe, written into <paramref name="recipe"/>.</summary>
        public static bool TryGetRecipe(string key, ref RecipeData recipe)
        {
            if (key == null || !RecipesByKey.TryGetValue(key, out RecipeData found))
            {
                return false;
            }
            recipe = found;
            return true;
        }

        /// <summary>The key of a built item; false for the game's own items.</summary>
        public static bool TryGetKey(ItemId id, out string key) => KeysByItemId.TryGetValue(id, out key);

        /// <summary>The key of a built enchantment; false for the game's own enchantments.</summary>
        public static bool TryGetKey(EnchantmentDefinition enchantment, out string key)
        {
            key = null;
            return enchantment is not null && KeysByEnchantment.TryGetValue(enchantment, out key);
        }

        /// <summary>
        /// Runs every builder once. A builder that throws or returns nothing leaves its key unbuilt
        /// and the others go on; anything else that throws faults the library.
        /// </summary>
        private static void Build()
        {
            AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (assets == null)
            {
                throw new InvalidOperationException("the game's assets are not loaded");
            }

            foreach (ContentRegistry.ItemDeclaration declaration in ContentRegistry.Items)
            {
                ItemDefinition item = Run(declaration.Key, declaration.Build);
                if (item is null)
                {
                    continue;
                }
                // An id from the key's hash, so the same key gets the same id in every session and
                // saves keep pointing at it; a taken id moves on to the next free one.
                int slot = (int)(Hash(declaration.Key) % (0x10000 - FirstItemId));
                while (KeysByItemId.ContainsKey(new ItemId((ushort)(FirstItemId + slot))) || assets.itemDatabase[new ItemId((ushort)(FirstItemId + slot))] != null)
                {
                    slot = (slot + 1) % (0x10000 - FirstItemId);
                }
                item.id = new ItemId((ushort)(FirstItemId + slot));
                item.name = declaration.Key;
                ContentTexts.ApplyEnglish(declaration.Key, item);
                assets.itemDatabase.GetRawList().Add(item);
                ItemsByKey[declaration.Key] = item;
                KeysByItemId[item.id] = declaration.Key;
            }

            foreach (ContentRegistry.EnchantmentDeclaration declaration in ContentRegistry.Enchantments)
            {
                if (!ItemsByKey.TryGetValue(declaration.ItemKey, out ItemDefinition carrier))
                {
                    ContentLog.Error($"'{declaration.Key}' was not built: its item '{declaration.ItemKey}' was not built.");
                    continue;
                }
                EnchantmentDefinition enchantment = Run(declaration.Key, declaration.Build);
                if (enchantment is null)
                {
                    continue;
                }
                enchantment.name = declaration.Key;
                ContentTexts.ApplyEnglish(declaration.Key, enchantment);
                // Using the carrier on an item inscribes this, and a save restores it by the carrier's id.
                carrier.enchantment = enchantment;
                EnchantmentsByKey[declaration.Key] = enchantment;
                KeysByEnchantment[enchantment] = declaration.Key;
            }

            foreach (ContentRegistry.RecipeDeclaration declaration in ContentRegistry.Recipes)
            {
                RecipeData recipe = Run(declaration.Key, declaration.Build);
                if (recipe == null)
                {
                    continue;
                }
                int slot = (int)(Hash(declaration.Key) & 0x3FFFFFFF);
                while (assets.recipeDatabase.recipes.Exists(r => r.id.value == FirstRecipeId + slot))
                {
                    slot = (slot + 1) & 0x3FFFFFFF;
                }
                recipe.id = new RecipeId(FirstRecipeId + slot);
                recipe.knownFromStart = declaration.KnownFromStart;
                assets.recipeDatabase.recipes.Add(recipe);
                RecipesByKey[declaration.Key] = recipe;
            }
        }

        private static T Run<T>(string key, Func<T> build) where T : class
        {
            try
            {
                T built = build();
                if (built == null)
                {
                    ContentLog.Error($"'{key}' was not built: its builder returned nothing.");
                }
                return built;
            }
            catch (Exception ex)
            {
                ContentLog.Error($"'{key}' was not built: {ex.Message}");
                return null;
            }
        }

        /// <summary>FNV-1a, the same in every session.</summary>
        private static uint Hash(string text)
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
