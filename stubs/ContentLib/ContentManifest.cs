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
        private static readonly Dictionary<string, ItemDefinition> ItemsByKey
            = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<ItemId, string> KeysByItemId = new Dictionary<ItemId, string>();
        private static readonly Dictionary<string, EnchantmentDefinition> EnchantmentsByKey
            = new Dictionary<string, EnchantmentDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<EnchantmentDefinition, string> KeysByEnchantment
            = new Dictionary<EnchantmentDefinition, string>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<string, RecipeData> RecipesByKey
            = new Dictionary<string, RecipeData>(StringComparer.Ordinal);

        private static bool _building;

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
        /// Stand-in only: what the library does when a save is loaded. The first call builds every
        /// declaration and registers it with the game; every call then raises Sealed.
        /// </summary>
        public static void Seal()
        {
            if (IsFaulted || _building)
            {
                return;
            }
            if (!IsSealed)
            {
                _building = true;
                try
                {
                    Build();
                    IsSealed = true;
                }
                catch (Exception ex)
                {
                    Fault("building the declared content failed: " + ex);
                    return;
                }
                finally
                {
                    _building = false;
                }
                ContentLog.Info($"Manifest sealed: {ItemsByKey.Count} items, {EnchantmentsByKey.Count} enchantments, "
                                + $"{RecipesByKey.Count} recipes.");
            }

            Action handlers = Sealed;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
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

        /// <summary>Marks the library faulted; from then on it neither seals nor accepts declarations.</summary>
        internal static void Fault(string reason)
        {
            IsFaulted = true;
            ContentLog.Error("Faulted: " + reason);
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
            foreach (ContentRegistry.ItemDeclaration declaration in ContentRegistry.Items)
            {
                ItemDefinition item = Run(declaration.Key, declaration.Build);
                if (item is null)
                {
                    continue;
                }
                item.id = GameContent.AssignItemId(declaration.Key);
                item.name = declaration.Key;
                ContentTexts.ApplyEnglish(declaration.Key, item);
                GameContent.RegisterItem(declaration.Key, item);
                ItemsByKey[declaration.Key] = item;
                KeysByItemId[item.id] = declaration.Key;
            }

            foreach (ContentRegistry.EnchantmentDeclaration declaration in ContentRegistry.Enchantments)
            {
                if (!ItemsByKey.TryGetValue(declaration.ItemKey, out ItemDefinition carrier))
                {
                    ContentLog.Error($"Enchantment '{declaration.Key}' was not built: its item '{declaration.ItemKey}' was not built.");
                    continue;
                }
                EnchantmentDefinition enchantment = Run(declaration.Key, declaration.Build);
                if (enchantment is null)
                {
                    continue;
                }
                enchantment.name = declaration.Key;
                ContentTexts.ApplyEnglish(declaration.Key, enchantment);
                GameContent.RegisterEnchantment(declaration.Key, enchantment, carrier);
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
                RecipesByKey[declaration.Key] = GameContent.RegisterRecipe(declaration.Key, recipe, declaration.KnownFromStart);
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
    }
}
