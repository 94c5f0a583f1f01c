// Stand-in for the content library plug-in: declaring items, enchantments and recipes before the build.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Where mods declare their content, in their Awake. Nothing is built here: each declaration
    /// keeps a builder that runs once, when the manifest is sealed. A declaration is refused (false)
    /// when its key is malformed or already taken, or when the manifest is sealed or faulted.
    /// </summary>
    public static class ContentRegistry
    {
        internal sealed class ItemDeclaration
        {
            internal string Key;
            internal Func<ItemDefinition> Build;
        }

        internal sealed class EnchantmentDeclaration
        {
            internal string Key;
            internal string ItemKey;
            internal Func<EnchantmentDefinition> Build;
        }

        internal sealed class RecipeDeclaration
        {
            internal string Key;
            internal Func<RecipeData> Build;
            internal bool KnownFromStart;
        }

        internal static readonly List<ItemDeclaration> Items = new List<ItemDeclaration>();
        internal static readonly List<EnchantmentDeclaration> Enchantments = new List<EnchantmentDeclaration>();
        internal static readonly List<RecipeDeclaration> Recipes = new List<RecipeDeclaration>();

        private static readonly HashSet<string> ItemKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> EnchantmentKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> RecipeKeys = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsItemDeclared(string key) => key != null && ItemKeys.Contains(key);

        public static bool DeclareItem(string key, Func<ItemDefinition> build)
        {
            if (!Accepts("item", key, build, ItemKeys))
            {
                return false;
            }
            ItemKeys.Add(key);
            Items.Add(new ItemDeclaration { Key = key, Build = build });
            return true;
        }

        /// <summary>An enchantment carried by an item declared before it; using that item applies it.</summary>
        public static bool DeclareEnchantment(string enchantmentKey, string itemKey, Func<EnchantmentDefinition> build)
        {
            if (!Accepts("enchantment", enchantmentKey, build, EnchantmentKeys))
            {
                return false;
            }
            if (!IsItemDeclared(itemKey))
            {
                ContentLog.Warning($"Enchantment '{enchantmentKey}' refused: its item '{itemKey}' was not declared.");
                return false;
            }
            EnchantmentKeys.Add(enchantmentKey);
            Enchantments.Add(new EnchantmentDeclaration { Key = enchantmentKey, ItemKey = itemKey, Build = build });
            return true;
        }

        /// <summary>
        /// A crafting recipe. Known from the start, it is listed at its station at once; otherwise
        /// it is listed once learned, though combining its ingredients works either way.
        /// </summary>
        public static bool DeclareRecipe(string recipeKey, Func<RecipeData> build, bool knownFromStart)
        {
            if (!Accepts("recipe", recipeKey, build, RecipeKeys))
            {
                return false;
            }
            RecipeKeys.Add(recipeKey);
            Recipes.Add(new RecipeDeclaration { Key = recipeKey, Build = build, KnownFromStart = knownFromStart });
            return true;
        }

        private static bool Accepts(string kind, string key, Delegate build, HashSet<string> taken)
        {
            string refusal = null;
            if (ContentManifest.IsFaulted)
            {
                refusal = "the library has faulted";
            }
            else if (ContentManifest.IsSealed)
            {
                refusal = "the manifest is already sealed";
            }
            else if (!ContentKey.IsWellFormed(key))
            {
                refusal = "the key is not of the form 'owner.mod:name'";
            }
            else if (build == null)
            {
                refusal = "it has no builder";
            }
            else if (taken.Contains(key))
            {
                refusal = "the key is already declared";
            }

            if (refusal == null)
            {
                return true;
            }
            ContentLog.Warning($"The {kind} '{key}' was refused: {refusal}.");
            return false;
        }
    }
}
