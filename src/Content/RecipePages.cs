/*
 * Defines the region pages, which are loot items that each teach one second-tier recipe, and the
 * tier tables those recipes come from. Register adds each page to its chapter's loot table with a
 * predicate that is evaluated at draw time, so a page can be registered before it is bound. Bind
 * runs later. It looks up each page's item and recipe, points the item at the recipe and records
 * the page in Bound; until then IsBound is false and the page cannot drop. ScrollTiers holds the
 * first-tier spell list and the second-tier recipes, each made from a source spell plus either a
 * vanilla element or another spell.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib;

namespace UnholyRites.Content
{
    /// <summary>
    /// Region pages: loot items that each teach the recipe of one second-tier scroll. A page
    /// drops only once its recipe is bound and while that recipe is not yet learned.
    /// </summary>
    internal static class RecipePages
    {
        /// <summary>
        /// Each spell named here is a second-tier recipe result. Teaches and IsPage scan this array
        /// linearly. Weight defaults to 1, so raise, hex and radiance enter their tables with
        /// weight 2 and the rest with 1.
        /// </summary>
        internal static readonly Page[] All =
        {
            new Page("raise", LootTableKind.Chapter2, 2),
            new Page("blood", LootTableKind.Chapter6),
            new Page("hex", LootTableKind.Chapter5, 2),
            new Page("brand", LootTableKind.Chapter3),
            new Page("sanctuary", LootTableKind.Chapter1),
            new Page("stone", LootTableKind.Chapter4),
            new Page("gather", LootTableKind.Chapter7),
            new Page("radiance", LootTableKind.Chapter8, 2),
        };

        /// <summary>
        /// Item keys of pages whose recipe Bind found. The set is filled only there and is read by
        /// the drop predicate through IsBound.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Recipe keys already logged as learned, so Learned writes its log line once per recipe
        /// however often draws ask.
        /// </summary>
        private static readonly HashSet<string> ReportedLearned = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsBound(string itemKey)
        {
            return Bound.Contains(itemKey);
        }

        /// <summary>
        /// Exact string match against the page spells; for example "hex" gives true and "meteor"
        /// gives false.
        /// </summary>
        internal static bool Teaches(string spell)
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].Spell == spell)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches full item keys such as the one ItemKey builds for "stone", not bare spell names.
        /// </summary>
        internal static bool IsPage(string itemKey)
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].ItemKey == itemKey)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Points each page at the recipe it teaches. A page whose recipe was not built is
        /// withdrawn from the game instead.
        /// </summary>
        internal static void Bind()
        {
            int bound = 0;
            // One buffer is reused for every lookup. TryGetRecipe fills it by ref, and a failed
            // lookup continues before the buffer is read.
            RecipeData recipe = default;
            for (int i = 0; i < All.Length; i++)
            {
                Page page = All[i];
                ItemDefinition item;
                // A page whose item was not built is skipped without a log line and stays unbound.
                if (!ContentManifest.TryGetItem(page.ItemKey, out item))
                {
                    continue;
                }

                if (!ContentManifest.TryGetRecipe(ScrollTiers.RecipeKey(page.Spell), ref recipe))
                {
                    // Clearing this flag withdraws the item. The page also stays out of Bound, so
                    // its drop predicate keeps returning false.
                    item.includedInEarlyAccess = false;
                    Plugin.Log.LogWarning($"The page for '{page.Spell}' teaches nothing: its recipe was not built. It will not drop.");
                    continue;
                }

                // Replaces any recipes the item already taught, so consuming the page teaches
                // exactly this one.
                item.recipesTaughtOnConsume = new List<RecipeId> { recipe.id };
                Bound.Add(page.ItemKey);
                bound++;
            }

            Plugin.Log.LogInfo($"Region pages: {bound} of {All.Length} teach their recipe.");
        }

        /// <summary>
        /// Returns how many pages the loot tables accepted. gate is the caller's extra condition;
        /// Acquisition passes HasDrawnStaff.
        /// </summary>
        internal static int Register(Func<bool> gate)
        {
            int n = 0;
            for (int i = 0; i < All.Length; i++)
            {
                // page is declared inside the loop body, so each lambda captures its own copy
                // rather than the last iteration's.
                Page page = All[i];
                string recipeKey = ScrollTiers.RecipeKey(page.Spell);
                // The predicate runs at each draw and short-circuits left to right, so the
                // recipe's learned state is looked up only once the gate passes and the page is
                // bound.
                if (ContentLoot.AddToLoot(page.ItemKey, page.Region, page.Weight,
                    () => gate() && IsBound(page.ItemKey) && !Learned(recipeKey)))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// A recipe that cannot be found counts as not learned, which leaves the page eligible.
        /// </summary>
        private static bool Learned(string recipeKey)
        {
            RecipeData recipe = default;
            bool learned = ContentManifest.TryGetRecipe(recipeKey, ref recipe) && recipe.IsLearned;
            // HashSet.Add returns false for a key already present, which keeps the log to one line
            // per recipe.
            if (learned && ReportedLearned.Add(recipeKey))
            {
                Plugin.Log.LogInfo($"Region pages: '{recipeKey}' is already learned; its page stays out of draws.");
            }

            return learned;
        }

        internal readonly struct Page
        {
            internal readonly string Spell;
            internal readonly LootTableKind Region;
            internal readonly int Weight;

            internal Page(string spell, LootTableKind region, int weight = 1)
            {
                Spell = spell;
                Region = region;
                Weight = weight;
            }

            /// <summary>
            /// Built on each access. Spell "stone" gives "branedor.sulfur.unholy_rites:page_stone",
            /// the same key that Bind looks up and Register adds to loot.
            /// </summary>
            internal string ItemKey => "branedor.sulfur.unholy_rites:page_" + Spell;
        }
    }

    /// <summary>
    /// The scroll tiers: the first-tier spells, and one recipe per second-tier spell.
    /// </summary>
    internal static class ScrollTiers
    {
        /// <summary>
        /// The first-tier scrolls.
        /// </summary>
        internal static readonly string[] FirstTier =
        {
            "fireball", "frostbolt", "venom", "sigil", "empower", "onhit",
        };

        internal const int FirstTierPrice = 1000;
        internal const int SecondTierPrice = 2500;

        /// <summary>First tier, or the second tier's recipe result — whichever matches. 0 otherwise.</summary>
        internal static int TierOf(string spellKey)
        {
            // The first tier is checked before the second. For example, fireball gives 1, meteor
            // gives 2, and raise gives 2 even though it is also the source spell for grave_goods.
            if (Array.IndexOf(FirstTier, spellKey) >= 0)
            {
                return 1;
            }

            for (int i = 0; i < SecondTier.Length; i++)
            {
                if (SecondTier[i].Result == spellKey)
                {
                    return 2;
                }
            }

            return 0;
        }

        /// <summary>
        /// One recipe per second-tier scroll.
        /// </summary>
        internal static readonly Recipe[] SecondTier =
        {
            Recipe.WithElement("lightning", from: "frostbolt", ItemIds.Enchantment_Electricity),
            Recipe.WithElement("pierce", from: "frostbolt", ItemIds.Enchantment_Frost),
            Recipe.WithElement("stone", from: "frostbolt", ItemIds.Enchantment_Earth),

            Recipe.WithElement("meteor", from: "fireball", ItemIds.Enchantment_Earth),
            Recipe.WithElement("radiance", from: "fireball", ItemIds.Enchantment_Light),

            Recipe.WithElement("raise", from: "sigil", ItemIds.Enchantment_Dark),
            Recipe.WithElement("skyfall", from: "sigil", ItemIds.Enchantment_Electricity),
            Recipe.WithElement("sanctuary", from: "sigil", ItemIds.Enchantment_Earth),

            Recipe.WithElement("brand", from: "venom", ItemIds.Enchantment_Light),
            Recipe.WithElement("hex", from: "venom", ItemIds.Enchantment_Dark),
            Recipe.WithElement("grave_goods", from: "raise", ItemIds.Enchantment_Earth),
            Recipe.WithElement("onmiss", from: "onhit", ItemIds.Enchantment_Dark),

            Recipe.WithElement("pulse", from: "onhit", ItemIds.Enchantment_Water),
            Recipe.WithElement("next", from: "onhit", ItemIds.Enchantment_Nature),

            // onhit + onmiss.
            Recipe.WithSpell("else", from: "onhit", "onmiss"),

            Recipe.WithElement("onkill", from: "onhit", ItemIds.Enchantment_Fire),
            Recipe.WithElement("bounce", from: "frostbolt", ItemIds.Enchantment_Water),

            Recipe.WithElement("split", from: "empower", ItemIds.Enchantment_Light),
            Recipe.WithElement("concussion", from: "empower", ItemIds.Enchantment_Electricity),
            Recipe.WithElement("gather", from: "empower", ItemIds.Enchantment_Nature),
            Recipe.WithElement("blood", from: "empower", ItemIds.Enchantment_Dark),
            Recipe.WithElement("ritual", from: "empower", ItemIds.Enchantment_Earth),
        };

        /// <summary>
        /// Exactly one of OtherSpell and OtherVanilla carries meaning: element recipes leave
        /// OtherSpell null, and spell recipes set OtherVanilla to ItemId.None.
        /// </summary>
        internal readonly struct Recipe
        {
            internal readonly string Result, From, OtherSpell;
            internal readonly ItemId OtherVanilla;

            /// <summary>
            /// Private, so WithElement and WithSpell are the only ways to build one.
            /// </summary>
            Recipe(string result, string from, string otherSpell, ItemId otherVanilla)
            {
                Result = result; From = from;
                OtherSpell = otherSpell; OtherVanilla = otherVanilla;
            }

            internal static Recipe WithElement(string result, string from, ItemId element) =>
                new Recipe(result, from, null, element);

            internal static Recipe WithSpell(string result, string from, string other) =>
                new Recipe(result, from, other, ItemId.None);
        }

        /// <summary>Keyed by the spell they teach.</summary>
        internal static string RecipeKey(string resultSpell) => "branedor.sulfur.unholy_rites:recipe_" + resultSpell;
    }
}
