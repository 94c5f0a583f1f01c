/*
 * Declares this mod's items, scroll enchantments and recipes with SULFUR Content Lib, and answers
 * questions about them once the library has sealed. Declare runs once. It registers a builder
 * delegate for each key and records the keys the library accepted in DeclaredItemKeys, along with
 * two maps that tie scroll keys to enchantment keys and enchantment keys to spells. Recipes are
 * declared last because they check those recorded keys. The builders run later, when the library
 * builds definitions: each clones a vanilla donor, clears what the donor would pass on, then sets
 * text, price and quality. SpawnableItems, ReportBuilt and the lookup helpers only give real
 * answers after ContentManifest.IsSealed turns true.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using Branedor.Sulfur.ContentLib;
using UnholyRites.Localization;
using UnholyRites.Spells;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Content
{
    /// <summary>
    /// Every item and enchantment this mod contributes, declared through SULFUR Content Lib.
    ///
    /// The mod is not a content bundle: its weapons, scrolls and other items begin as copies of
    /// vanilla definitions, with what they inherit stripped or replaced.
    /// </summary>
    public static class SpellContent
    {
        /// <summary>
        /// Every key declared below, including the ones ScrollKey and EnchantmentKey produce,
        /// starts with this namespace followed by a colon.
        /// </summary>
        public const string Ns = "branedor.sulfur.unholy_rites";
        public const string StaffKey = "branedor.sulfur.unholy_rites:staff";
        public const string LongStaffKey = "branedor.sulfur.unholy_rites:longstaff";
        public const string GravekeeperKey = "branedor.sulfur.unholy_rites:gravekeeper";
        public const string TwinStaffKey = "branedor.sulfur.unholy_rites:twinstaff";
        public const string StakeKey = "branedor.sulfur.unholy_rites:sigil_stake";

        /// <summary>
        /// Set on the first Declare call that has a catalog, and nothing in this class clears it,
        /// so later calls do nothing.
        /// </summary>
        static bool _declared;
        /// <summary>
        /// Cache for SpawnableItems. It stays null until the getter runs after the library has
        /// sealed.
        /// </summary>
        static List<ItemDefinition> _spawnable;

        // Keys declared with the library, and the spell each declared enchantment stands for.
        static readonly Dictionary<string, SpellKey> SpellByEnchantmentKey
            = new Dictionary<string, SpellKey>(StringComparer.Ordinal);
        /// <summary>
        /// Item keys in the order they were declared. A key is added only when
        /// ContentRegistry.DeclareItem returned true for it. The recipe checks, SpawnableItems and
        /// ReportBuilt all read this list.
        /// </summary>
        static readonly List<string> DeclaredItemKeys = new List<string>();
        /// <summary>
        /// Filled only when both the scroll item and its enchantment were accepted, so a scroll key
        /// here always has a paired enchantment declaration.
        /// </summary>
        static readonly Dictionary<string, string> EnchantmentKeyByScrollKey
            = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// For a spell key "bolt" this gives "branedor.sulfur.unholy_rites:scroll_bolt". The recipe
        /// code rebuilds keys through this method, so changing the format changes which keys it
        /// looks up.
        /// </summary>
        public static string ScrollKey(string spellKey) => "branedor.sulfur.unholy_rites:scroll_" + spellKey;

        /// <summary>
        /// Uses the same spell-key suffix as ScrollKey under a "spell_" prefix, so "bolt" gives
        /// "branedor.sulfur.unholy_rites:spell_bolt".
        /// </summary>
        public static string EnchantmentKey(string spellKey)
            => "branedor.sulfur.unholy_rites:spell_" + spellKey;

        /// <summary>Runtime item definitions this library contributed, in declaration order.</summary>
        public static IReadOnlyList<ItemDefinition> SpawnableItems
        {
            // Builds the list once from DeclaredItemKeys, keeping only definitions the library
            // actually built that belong to one of the families tested below.
            get
            {
                // After the first sealed call, every caller gets the same list.
                if (_spawnable != null) return _spawnable;

                List<ItemDefinition> list = new List<ItemDefinition>(DeclaredItemKeys.Count);
                // Before sealing, a fresh empty list is returned and nothing is cached, so a call
                // made after sealing still computes the real list.
                if (!Branedor.Sulfur.ContentLib.ContentManifest.IsSealed) return list;

                for (int i = 0; i < DeclaredItemKeys.Count; i++)
                {
                    string key = DeclaredItemKeys[i];
                    // A key the library did not build is skipped.
                    if (!Branedor.Sulfur.ContentLib.ContentManifest.TryGetItem(key, out ItemDefinition definition)) continue;

                    // Each flag tests the key against one content family: staves, mana chambers,
                    // oaths, the stake, the robe, the beads, vials, pages and scrolls.
                    bool staff = StaffDefinitions.FindByKey(key) != null;
                    bool chamber = Array.IndexOf(ManaChambers.Keys, key) >= 0;
                    bool oath = Array.IndexOf(Oaths.Keys, key) >= 0;
                    bool stake = key == StakeKey;
                    bool robe = key == "branedor.sulfur.unholy_rites:penitent_robe";
                    bool beads = key == "branedor.sulfur.unholy_rites:martyr_beads";
                    bool vial = SealedVials.Find(key) != null;
                    // A recipe page counts only when RecipePages reports it as both a page and
                    // bound.
                    bool page = RecipePages.IsPage(key) && RecipePages.IsBound(key);
                    // A scroll counts only if its paired enchantment was also built, so a scroll
                    // whose enchantment failed is never offered.
                    bool scroll = EnchantmentKeyByScrollKey.TryGetValue(key, out string enchantmentKeyValue)
                        && Branedor.Sulfur.ContentLib.ContentManifest.TryGetEnchantment(
                            enchantmentKeyValue,
                            out _);

                    // A declared key that passes none of the tests, such as a page that is not
                    // bound, is left out of the list.
                    if (staff || chamber || oath || stake || robe || beads || vial || page || scroll)
                    {
                        list.Add(definition);
                    }
                }

                // Only the sealed path reaches this point, so the cached list never comes from an
                // unsealed manifest.
                _spawnable = list;
                return list;
            }
        }

        /// <summary>True when the definition is one of this library's staves.</summary>
        public static bool IsStaff(ItemDefinition definition)
            => StaffDefinitions.Find(definition) != null;

        /// <summary>
        /// Returns true only when the library has sealed and gives back a non-null definition for
        /// the key.
        /// </summary>
        internal static bool TryGetItem(string key, out ItemDefinition definition)
        {
            // Set first so the out value is defined even when the unsealed check stops the chain
            // before the library call.
            definition = null;
            return Branedor.Sulfur.ContentLib.ContentManifest.IsSealed
                   && Branedor.Sulfur.ContentLib.ContentManifest.TryGetItem(key, out definition)
                   && definition != null;
        }

        /// <summary>
        /// Maps a definition back to its library key through its id. Returns null for a null
        /// definition or for an id the library does not know.
        /// </summary>
        internal static string ItemKeyOf(ItemDefinition definition)
        {
            return definition != null
                   && Branedor.Sulfur.ContentLib.ContentManifest.TryGetKey(definition.id, out string key)
                ? key
                : null;
        }

        /// <summary>The spell layered by a vanilla enchantment class, or None.</summary>
        public static bool TryGetSpell(EnchantmentDefinition enchantment, out SpellKey key)
        {
            // The enchantment must be known to the library, and its key must be one that Declare
            // recorded for a spell.
            key = SpellKey.None;
            return enchantment != null
                   && Branedor.Sulfur.ContentLib.ContentManifest.TryGetKey(enchantment, out string enchantmentKey)
                   && SpellByEnchantmentKey.TryGetValue(enchantmentKey, out key);
        }

        /// <summary>
        /// Only the success of the lookup matters here; the spell itself is discarded.
        /// </summary>
        public static bool IsSpellEnchantment(EnchantmentDefinition enchantment)
            => TryGetSpell(enchantment, out _);

        /// <summary>
        /// True only for items whose key was recorded as a scroll with an accepted enchantment. A
        /// scroll item whose enchantment declaration was refused returns false.
        /// </summary>
        public static bool IsSpellScroll(ItemDefinition definition)
        {
            return definition != null
                   && Branedor.Sulfur.ContentLib.ContentManifest.TryGetKey(definition.id, out string itemKey)
                   && EnchantmentKeyByScrollKey.ContainsKey(itemKey);
        }

        /// <summary>
        /// Register every staff, scroll, enchantment and recipe this mod contributes.
        /// No game asset is loaded here; definitions are constructed on demand
        /// when the library builds them.
        /// </summary>
        public static void Declare(SpellCatalog catalog)
        {
            // A null catalog returns without setting _declared, so a later call that has a catalog
            // can still declare everything.
            if (_declared || catalog == null) return;
            _declared = true;

            // Staves are declared first. Each lambda captures its own loop-local copy, so every
            // builder builds its own staff and not the last one in the loop.
            for (int i = 0; i < StaffDefinitions.All.Length; i++)
            {
                StaffDefinition kind = StaffDefinitions.All[i];
                if (ContentRegistry.DeclareItem(kind.ItemKey, () => BuildStaff(kind)))
                    DeclaredItemKeys.Add(kind.ItemKey);
            }

            // Each chamber key gets a builder bound to that key, through the same local-copy
            // capture.
            for (int i = 0; i < ManaChambers.Keys.Length; i++)
            {
                string chamberKey = ManaChambers.Keys[i];
                if (ContentRegistry.DeclareItem(chamberKey, () => BuildChamber(chamberKey)))
                    DeclaredItemKeys.Add(chamberKey);
            }

            // The single items use method groups as builders because they need no argument.
            if (ContentRegistry.DeclareItem(StakeKey, BuildStake))
                DeclaredItemKeys.Add(StakeKey);

            if (ContentRegistry.DeclareItem("branedor.sulfur.unholy_rites:penitent_robe", BuildRobe))
                DeclaredItemKeys.Add("branedor.sulfur.unholy_rites:penitent_robe");

            if (ContentRegistry.DeclareItem("branedor.sulfur.unholy_rites:martyr_beads", BuildBeads))
                DeclaredItemKeys.Add("branedor.sulfur.unholy_rites:martyr_beads");

            // Vials are declared before their recipes, which DeclareVialRecipes only adds when the
            // vial key was accepted here.
            for (int i = 0; i < SealedVials.All.Length; i++)
            {
                SealedVials.Kind vial = SealedVials.All[i];
                if (ContentRegistry.DeclareItem(vial.ItemKey, () => BuildVial(vial)))
                    DeclaredItemKeys.Add(vial.ItemKey);
            }

            // Each page builder captures its own page record.
            for (int i = 0; i < RecipePages.All.Length; i++)
            {
                RecipePages.Page page = RecipePages.All[i];
                if (ContentRegistry.DeclareItem(page.ItemKey, () => BuildPage(page)))
                    DeclaredItemKeys.Add(page.ItemKey);
            }

            // Oaths are declared last among the fixed item families.
            for (int i = 0; i < Oaths.Keys.Length; i++)
            {
                string oathKey = Oaths.Keys[i];
                if (ContentRegistry.DeclareItem(oathKey, () => BuildOath(oathKey)))
                    DeclaredItemKeys.Add(oathKey);
            }

            // Scrolls follow the order SpellOrder gives. An invalid key is skipped without a
            // warning.
            for (int i = 0; i < SpellOrder.Count; i++)
            {
                SpellKey spell = SpellOrder.KeyAt(i);
                if (!spell.IsValid) continue;
                // The catalog supplies the definition that the scroll and enchantment builders
                // later read.
                SpellDefinition definition = catalog.Get(spell.Value);
                if (definition == null)
                {
                    // A spell the catalog lacks gets no scroll and no enchantment, and any recipe
                    // that names it is dropped later.
                    Plugin.Log.LogWarning($"No spell named '{spell}'; its scroll was not declared.");
                    continue;
                }

                // Flag spells and internal ones are never cast; only castable spells get scrolls.
                if (definition.Category == SpellCategory.Flag || definition.Internal) continue;

                // The scroll and its enchantment share the spell's key value as their suffix.
                string scrollKey = ScrollKey(spell.Value);
                string enchantmentKey = EnchantmentKey(spell.Value);

                // The enchantment is declared only after the scroll item was accepted, and the
                // scroll key is passed along with it.
                if (ContentRegistry.DeclareItem(scrollKey, () => BuildScroll(definition)))
                {
                    DeclaredItemKeys.Add(scrollKey);
                    if (ContentRegistry.DeclareEnchantment(enchantmentKey, scrollKey,
                            () => BuildEnchantment(definition)))
                    {
                        // Both maps are written only when both declarations succeed. This keeps
                        // IsSpellScroll, TryGetSpell and the scroll test in SpawnableItems
                        // consistent with each other.
                        SpellByEnchantmentKey[enchantmentKey] = definition.Key;
                        EnchantmentKeyByScrollKey[scrollKey] = enchantmentKey;
                    }
                }
            }

            // Recipes go last because both recipe passes check DeclaredItemKeys, which is complete
            // only at this point.
            int recipes = DeclareRecipes() + DeclareVialRecipes();
            Plugin.Log.LogInfo($"Spell content declared: {DeclaredItemKeys.Count} items, " +
                               $"{SpellByEnchantmentKey.Count} enchantments, {recipes} recipes.");
        }

        /// <summary>Second-tier scroll recipes.</summary>
        static int DeclareRecipes()
        {
            // Counts only the recipes the library accepted, for the log line in Declare.
            int declared = 0;
            for (int i = 0; i < ScrollTiers.SecondTier.Length; i++)
            {
                ScrollTiers.Recipe recipe = ScrollTiers.SecondTier[i];
                // The result scroll and the source scroll must both have been declared, and so
                // must the other spell's scroll when one is named. When OtherSpell is null, the
                // second ingredient is a vanilla item and is not checked.
                if (!DeclaredItemKeys.Contains(ScrollKey(recipe.Result))
                    || !DeclaredItemKeys.Contains(ScrollKey(recipe.From))
                    || (recipe.OtherSpell != null && !DeclaredItemKeys.Contains(ScrollKey(recipe.OtherSpell))))
                {
                    // The recipe is skipped rather than declared with an ingredient that will
                    // never exist.
                    Plugin.Log.LogWarning($"The recipe for '{recipe.Result}' names a scroll that " +
                                          "was not declared; it was left out.");
                    continue;
                }
                // The third argument is false for results that RecipePages.Teaches reports and
                // true for all others.
                if (ContentRegistry.DeclareRecipe(ScrollTiers.RecipeKey(recipe.Result),
                        () => BuildRecipe(recipe), !RecipePages.Teaches(recipe.Result)))
                    declared++;
            }
            return declared;
        }

        /// <summary>Sealed vials: a scroll and a solution decocted into two vials.</summary>
        static int DeclareVialRecipes()
        {
            // Counts the accepted vial recipes.
            int declared = 0;
            for (int i = 0; i < SealedVials.All.Length; i++)
            {
                SealedVials.Kind vial = SealedVials.All[i];
                // A vial recipe needs both the vial item and the scroll for its spell to have been
                // declared.
                if (!DeclaredItemKeys.Contains(vial.ItemKey)
                    || !DeclaredItemKeys.Contains(ScrollKey(vial.Spell)))
                    continue;
                // The recipe key is the vial's item key with "_recipe" appended, and the third
                // argument is always true here.
                if (ContentRegistry.DeclareRecipe(vial.ItemKey + "_recipe",
                        () => BuildVialRecipe(vial), true))
                    declared++;
            }
            return declared;
        }

        /// <summary>
        /// Builds a decoction recipe: one scroll of the vial's spell plus one vanilla solution
        /// yields two vials.
        /// </summary>
        static RecipeData BuildVialRecipe(SealedVials.Kind vial)
        {
            // The return value is ignored. If the vial was not built, vialItem stays null and the
            // recipe creates ItemId.None.
            Branedor.Sulfur.ContentLib.ContentManifest.TryGetItem(vial.ItemKey, out ItemDefinition vialItem);
            // Ingredient ids come from ScrollId, so an unbuilt scroll shows up as ItemId.None, not
            // as an error.
            return new RecipeData
            {
                type = RecipeData.Types.decoction,
                createsItem = vialItem != null ? vialItem.id : ItemId.None,
                quantityCreated = 2,
                canBeCrafted = true,
                itemsNeeded = new List<IngredientDefinition>
                {
                    new IngredientDefinition { item = ScrollId(vial.Spell), quantity = 1 },
                    new IngredientDefinition { item = ItemIds.Item_Solution, quantity = 1 },
                }
            };
        }

        /// <summary>
        /// Builds a transmutation recipe: one scroll of recipe.From plus one other ingredient makes
        /// one scroll of recipe.Result.
        /// </summary>
        static RecipeData BuildRecipe(ScrollTiers.Recipe recipe)
        {
            // The other ingredient is another spell's scroll when OtherSpell is set, and otherwise
            // the vanilla item in OtherVanilla.
            ItemId other = recipe.OtherSpell != null ? ScrollId(recipe.OtherSpell) : recipe.OtherVanilla;
            return new RecipeData
            {
                type = RecipeData.Types.transmutation,
                createsItem = ScrollId(recipe.Result),
                quantityCreated = 1,
                canBeCrafted = true,
                itemsNeeded = new List<IngredientDefinition>
                {
                    new IngredientDefinition { item = ScrollId(recipe.From), quantity = 1 },
                    new IngredientDefinition { item = other, quantity = 1 },
                }
            };
        }

        /// <summary>
        /// Resolves a spell key to the runtime id of its scroll, or ItemId.None when the library
        /// has no built scroll for that key.
        /// </summary>
        static ItemId ScrollId(string spellKey)
        {
            return Branedor.Sulfur.ContentLib.ContentManifest.TryGetItem(
                       ScrollKey(spellKey),
                       out ItemDefinition d)
                   && d != null
                ? d.id
                : ItemId.None;
        }

        /// <summary>
        /// Count what ended up in the library once it has sealed, and log what is missing.
        /// </summary>
        public static void ReportBuilt()
        {
            // Before sealing, TryGetItem cannot tell an unbuilt key from a pending one, so no
            // counts are attempted.
            if (!Branedor.Sulfur.ContentLib.ContentManifest.IsSealed)
            {
                Plugin.Log.LogWarning("SULFUR Content Lib has not sealed yet, so what was built " +
                                      "cannot be counted.");
                return;
            }
            // A fault is logged, but counting still goes on so the missing keys get listed.
            if (Branedor.Sulfur.ContentLib.ContentManifest.IsFaulted)
            {
                Plugin.Log.LogError("SULFUR Content Lib reports a fault; see its own log lines. " +
                                    "It writes no save that holds library items for the rest of this session.");
            }

            // Each declared key that the library did not build adds one line to this list.
            List<string> missing = new List<string>();
            int items = 0;
            for (int i = 0; i < DeclaredItemKeys.Count; i++)
            {
                if (Branedor.Sulfur.ContentLib.ContentManifest.TryGetItem(DeclaredItemKeys[i], out _))
                {
                    items++;
                }
                else
                {
                    missing.Add($"Item '{DeclaredItemKeys[i]}' was declared but not built.");
                }
            }

            int enchantments = 0;
            // Only enchantments recorded for a spell are counted, which matches the number Declare
            // logged.
            foreach (string key in SpellByEnchantmentKey.Keys)
            {
                if (Branedor.Sulfur.ContentLib.ContentManifest.TryGetEnchantment(key, out _))
                {
                    enchantments++;
                }
                else
                {
                    missing.Add($"Enchantment '{key}' was declared but not built.");
                }
            }

            // When the library faulted and built nothing at all, one summary error replaces the
            // per-key lines. With no fault, even zero built items are listed one by one.
            if (items == 0 && enchantments == 0 && Branedor.Sulfur.ContentLib.ContentManifest.IsFaulted)
            {
                Plugin.Log.LogError("No spell content exists this session: the staff and the " +
                                    "scrolls are unavailable, and nothing can be inscribed or cast.");
                return;
            }

            // Missing keys are logged before the summary, so the counts come last.
            for (int i = 0; i < missing.Count; i++) Plugin.Log.LogError(missing[i]);
            Plugin.Log.LogInfo($"Spell content ready: {items} of {DeclaredItemKeys.Count} items, " +
                               $"{enchantments} of {SpellByEnchantmentKey.Count} enchantments.");
        }

        // ------------------------------------------------------------- mana chambers

        /// <summary>
        /// A mana chamber: vanilla's attachment hull with its inherited effects stripped,
        /// renamed and priced as a key item.
        /// </summary>
        static ItemDefinition BuildChamber(string key)
        {
            // Every chamber, whatever its key, starts from the same vanilla attachment.
            ItemDefinition donor = AssetAccess.GetAsset(ItemIds.Attachment_PrimingBolt);
            if (donor == null) throw new InvalidOperationException("no vanilla chamber module to base a mana chamber on");

            // The clone is changed, not the donor, so the vanilla attachment keeps its own
            // effects.
            ItemDefinition c = ItemTemplates.Clone(donor);
            StripInheritedEffects(c);
            ClearInheritedLifecycleFlags(c);

            // Name and description come from SpellTerms for this key, and only the English text is
            // set.
            SpellTerms.ItemText text = SpellTerms.ChamberTextFor(key);
            c.displayName = text.Name.English;
            c.description = text.Description.English;
            c.flavor = string.Empty;
            c.hasCustomDescription = true;
            // The chamber is made a key item with a fixed price of 800 and Simple quality.
            c.useType = UseType.KeyItem;
            c.basePrice = 800;
            c.itemQuality = ItemQuality.Simple;
            // Key-specific art is applied last.
            ItemArt.ApplyForKey(c, key);
            return c;
        }

        // ----------------------------------------------------------------- vows

        /// <summary>
        /// An oath: the first vanilla passive enhancement with artwork, its inherited effects stripped.
        /// </summary>
        static ItemDefinition BuildOath(string key)
        {
            // A passive enhancement, so the engine treats it as worn.
            ItemDefinition donor = null;
            // Takes the first entry in database order that sits in the Enhancement slot, has
            // artwork and is not deprecated, so the donor depends on that order.
            List<ItemDefinition> all = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].slotType == SlotType.Enhancement
                    && all[i].artwork != null && !all[i].deprecated)
                { donor = all[i]; break; }
            }
            // A database with no such item makes the oath builder throw instead of returning an
            // empty definition.
            if (donor == null) throw new InvalidOperationException("no vanilla passive enhancement to base an oath on");

            // The oath keeps the donor's slot type, which the loop above required, while losing
            // its effects and lifecycle flags.
            ItemDefinition c = ItemTemplates.Clone(donor);
            StripInheritedEffects(c);
            ClearInheritedLifecycleFlags(c);

            SpellTerms.ItemText text = SpellTerms.OathTextFor(key);
            c.displayName = text.Name.English;
            c.description = text.Description.English;
            c.flavor = string.Empty;
            c.hasCustomDescription = true;
            // A fixed price of 1500 and Elite quality for every oath; no art call is made here, so
            // the donor's artwork stays.
            c.basePrice = 1500;
            c.itemQuality = ItemQuality.Elite;
            return c;
        }

        // ------------------------------------------------------------------ stake

        /// <summary>
        /// The sigil stake: vanilla's throwing knives, so it is used as a throw, wearing the
        /// wooden cross's icon.
        /// </summary>
        static ItemDefinition BuildStake()
        {
            // The as-cast yields null both when the asset is missing and when it is not a
            // WeaponSO, and both cases throw.
            var donor = AssetAccess.GetAsset(ItemIds.Weapon_ThrowingKnives) as WeaponSO;
            if (donor == null) throw new InvalidOperationException("no vanilla throwable to base the sigil stake on");

            var stake = ItemTemplates.Clone(donor);
            // Only the lifecycle flags are cleared here; the knives' modifier lists are not
            // stripped as they are for chambers.
            ClearInheritedLifecycleFlags(stake);

            ItemDefinition donorIcon = AssetAccess.GetAsset(ItemIds.Item_WoodenCross);
            // The wooden cross's artwork replaces the knives' only when it exists.
            // ItemArt.ApplyForKey runs afterwards, so whatever it sets comes last.
            if (donorIcon != null && donorIcon.artwork != null) stake.artwork = donorIcon.artwork;

            SpellTerms.ItemText text = SpellTerms.StakeText();
            stake.displayName = text.Name.English;
            stake.description = text.Description.English;
            stake.flavor = string.Empty;
            stake.hasCustomDescription = true;
            stake.basePrice = 300;
            stake.itemQuality = ItemQuality.Simple;
            ItemArt.ApplyForKey(stake, StakeKey);
            return stake;
        }

        /// <summary>
        /// A sealed vial: vanilla's molotov cocktail, used as a throw, renamed for its spell.
        /// </summary>
        static ItemDefinition BuildVial(SealedVials.Kind vial)
        {
            // Like the stake, the vial must be a WeaponSO so that it keeps its thrown use.
            var donor = AssetAccess.GetAsset(ItemIds.Weapon_MolotovCocktail) as WeaponSO;
            if (donor == null) throw new System.InvalidOperationException("no vanilla bottle to base a sealed vial on");

            ItemDefinition v = ItemTemplates.Clone(donor);
            // Modifier lists are not stripped, only the lifecycle flags.
            ClearInheritedLifecycleFlags(v);

            // The text comes from the vial's spell, so vials for different spells differ only in
            // text, art and the recipe that makes them.
            SpellTerms.ItemText text = SpellTerms.VialText(vial.Spell);
            v.displayName = text.Name.English;
            v.description = text.Description.English;
            v.flavor = string.Empty;
            v.hasCustomDescription = true;
            v.includedInEarlyAccess = true;
            v.basePrice = 500;
            v.itemQuality = ItemQuality.Elite;
            ItemArt.ApplyForKey(v, vial.ItemKey);
            return v;
        }

        // ----------------------------------------------------------------- robe

        /// <summary>
        /// The penitent's robe: the safety vest, with its equip and inventory modifiers removed.
        /// </summary>
        static ItemDefinition BuildRobe()
        {
            ItemDefinition donor = AssetAccess.GetAsset(ItemIds.Item_SafetyVest);
            if (donor == null) throw new InvalidOperationException("no vanilla torso piece to base the penitent robe on");

            // Unlike StripInheritedEffects, only the two modifier lists below are replaced; the
            // vest's consume lists and base attributes stay as cloned.
            ItemDefinition j = ItemTemplates.Clone(donor);
            ClearInheritedLifecycleFlags(j);
            // The donor's equip and inventory effects belong to the vest.
            j.modifiersOnEquipNew = new List<ModifierContainer>();
            // Both lists are set to empty lists, not null, for code that iterates them.
            j.modifiersOnInventoryNew = new List<ModifierContainer>();
            // Durability is fixed at 500 whatever the vest had.
            j.maxDurability = 500f;

            SpellTerms.ItemText text = SpellTerms.RobeText();
            j.displayName = text.Name.English;
            j.description = text.Description.English;
            j.flavor = string.Empty;
            j.hasCustomDescription = true;
            j.includedInEarlyAccess = true;
            j.basePrice = 900;
            j.itemQuality = ItemQuality.Elite;
            return j;
        }

        /// <summary>
        /// The martyr's beads: vanilla's defibrillator, with its inherited effects stripped.
        /// </summary>
        static ItemDefinition BuildBeads()
        {
            // The beads keep the defibrillator's non-effect data, such as its use type, since only
            // the modifier lists, consume lists and attributes are cleared.
            ItemDefinition donor = AssetAccess.GetAsset(ItemIds.Item_InstantDefibrilator);
            if (donor == null) throw new InvalidOperationException("no vanilla defibrillator to base the martyr's beads on");

            // Clone, then strip, then clear flags: the same order as for chambers and oaths.
            ItemDefinition b = ItemTemplates.Clone(donor);
            StripInheritedEffects(b);
            ClearInheritedLifecycleFlags(b);

            SpellTerms.ItemText text = SpellTerms.BeadsText();
            b.displayName = text.Name.English;
            b.description = text.Description.English;
            b.flavor = string.Empty;
            b.hasCustomDescription = true;
            b.includedInEarlyAccess = true;
            b.basePrice = 1200;
            b.itemQuality = ItemQuality.Elite;
            ItemArt.ApplyForKey(b, "branedor.sulfur.unholy_rites:martyr_beads");
            return b;
        }

        // ---------------------------------------------------------- recipe pages

        static ItemDefinition BuildPage(RecipePages.Page page)
        {
            // Every region page starts from the same vanilla bread recipe manual.
            ItemDefinition donor = AssetAccess.GetAsset(ItemIds.Manual_Recipe_Bread_1);
            if (donor == null) throw new InvalidOperationException("no vanilla recipe page to base a region page on");

            // StripInheritedEffects also empties recipesTaughtOnConsume, so the page does not
            // teach the bread recipe.
            ItemDefinition p = ItemTemplates.Clone(donor);
            StripInheritedEffects(p);
            ClearInheritedLifecycleFlags(p);
            // Price and quality are not set here, unlike the other builders.
            p.displayName = SpellTerms.PageName(page.Spell).English;
            p.description = SpellTerms.PageDescription(page.Spell).English;
            p.flavor = string.Empty;
            p.hasCustomDescription = true;
            p.includedInEarlyAccess = true;
            ItemArt.ApplyForKey(p, page.ItemKey);
            return p;
        }

        // --------------------------------------------------------------- staves

        static ItemDefinition BuildStaff(StaffDefinition kind)
        {
            // FindStaffBase tries the kind's own body first and falls back to a scan of the
            // database.
            WeaponSO donor = FindStaffBase(kind);
            if (donor == null) throw new InvalidOperationException("no usable vanilla weapon to base the staff on");

            WeaponSO staff = ItemTemplates.Clone(donor);
            // The donor's modifier lists are not stripped for staves; only the lifecycle flags are
            // cleared.
            ClearInheritedLifecycleFlags(staff);
            SpellTerms.StaffText text = SpellTerms.StaffTextFor(kind.ItemKey);
            staff.displayName = text.Name.English;
            staff.description = text.Description.English;
            staff.flavor = text.Flavor.English;
            // This runs before the NoAim step, so a kind with both options ends up with NoGun as
            // its only attribute.
            if (kind.ClearBodyAttributes) staff.baseAttributes = new List<ItemAttributeContainer>();
            if (kind.NoAim)
            {
                // NoGun keeps the staff out of the engine's aimed pose.
                staff.baseAttributes = new List<ItemAttributeContainer>(staff.baseAttributes ?? new List<ItemAttributeContainer>())
                {
                    new ItemAttributeContainer { attribute = ItemAttributes.NoGun, value = 1f },
                };
            }
            staff.hasCustomDescription = true;
            // No caliber, a Frost projectile type and an override damage of 0 are set for every
            // staff, whatever the donor had.
            staff.caliber = CaliberTypes.None;
            staff.projectileType = ProjectileTypes.Frost;
            staff.overrideDamage = 0f;
            // Price and quality come from the StaffDefinition, not from the donor.
            staff.basePrice = kind.BasePrice;
            staff.itemQuality = kind.Quality;
            staff.hideRpm = true;

            // The counter is set before the model is rebuilt. Each step touches a different field.
            EnsureAmmoCounter(staff);
            EnsureModel(staff, kind);

            ItemArt.ApplyForKey(staff, kind.ItemKey);
            return staff;
        }

        /// <summary>
        /// Give a staff its own hand model, built from the vanilla body it was copied from.
        /// </summary>
        static void EnsureModel(WeaponSO staff, StaffDefinition kind)
        {
            // StaffPrefab.Build receives the donor's prefab as cloned, and a null result keeps
            // that prefab in place.
            GameObject model = StaffPrefab.Build(staff.prefab, kind);
            if (model != null) staff.prefab = model;
        }

        /// <summary>
        /// Give the cast counter a readout: borrow the ammunition counter of the vanilla weapon
        /// whose counter shows the most rounds.
        /// </summary>
        static void EnsureAmmoCounter(WeaponSO staff)
        {
            // A donor that already has a counter keeps it, and the scan is skipped.
            if (staff.ammoCounterPrefab != null) return;

            // Scans the raw item database for weapons whose counter has a bullets array.
            List<ItemDefinition> all = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList();
            WeaponSO donor = null;
            int widest = 0;
            for (int i = 0; i < all.Count; i++)
            {
                // Entries that are not weapons, have no counter or have no bullets array are
                // skipped.
                if (!(all[i] is WeaponSO w) || w.ammoCounterPrefab == null || w.ammoCounterPrefab.bullets == null)
                    continue;

                int rounds = w.ammoCounterPrefab.bullets.Length;
                // Strictly greater, so on a tie the earliest weapon wins. Counters of 30, 50 and
                // 50 rounds pick the first of the two 50s.
                if (rounds > widest) { widest = rounds; donor = w; }
            }

            // Without a donor the staff keeps a null counter and the build still succeeds.
            if (donor == null)
            {
                Plugin.Log.LogWarning("No weapon carries an ammunition counter to borrow; mana will not be shown.");
                return;
            }

            // The staff is given the donor's counter prefab object itself.
            staff.ammoCounterPrefab = donor.ammoCounterPrefab;
            Plugin.Log.LogInfo($"Staff borrowed the magazine readout from '{donor.name}' ({widest} rounds).");
        }

        // --------------------------------------------------------- enchantments

        static EnchantmentDefinition BuildEnchantment(SpellDefinition spell)
        {
            // A fresh instance, not a clone, so nothing is inherited. Its modifier list is set to
            // an empty list, not left null.
            EnchantmentDefinition e = ScriptableObject.CreateInstance<EnchantmentDefinition>();
            e.enchantmentName = spell.DisplayName;
            // RowColor picks the text color from the spell's category or element.
            e.textColor = RowColor(spell);
            e.CostsDurability = false;
            e.IsElemental = false;
            e.modifiersApplied = new List<ItemModifierContainer>();
            return e;
        }

        /// <summary>
        /// A scroll for a spell: a clone of a vanilla item, stripped of its effects and used as an
        /// ammunition reload. Its price and quality follow the spell's tier.
        /// </summary>
        static ItemDefinition BuildScroll(SpellDefinition spell)
        {
            // The base is looked up once, on the first scroll built, and reused for every later
            // scroll.
            if (_scrollBase == null) _scrollBase = FindScrollBase();
            // A missing base throws inside the builder, so that scroll is not built.
            if (_scrollBase == null)
                throw new InvalidOperationException(
                    "no usable vanilla item to base a scroll on; a blank definition is not an option, " +
                    "because the game iterates serialized lists it would leave null");

            ItemDefinition s = ItemTemplates.Clone(_scrollBase);
            // The rune art is applied before stripping; StripInheritedEffects does not touch
            // artwork.
            ItemArt.Apply(s, ItemArt.RuneFile(spell.Key.Value));

            // A scroll does nothing by itself; everything it inherited is cleared.
            StripInheritedEffects(s);
            ClearInheritedLifecycleFlags(s);
            s.displayName = spell.DisplayName + " Rune";
            s.description = SpellLocalization.DescribeScroll(spell.Key.Value).English;
            s.flavor = string.Empty;
            s.hasCustomDescription = true;
            // Scrolls are used as ammo reloads and take a single 1x1 inventory cell.
            s.useType = UseType.AmmoReload;
            s.inventorySize = new Vector2Int(1, 1);

            // Tier 1 gives FirstTierPrice and Epic quality. Any other tier value gives
            // SecondTierPrice and Legendary quality.
            int tier = ScrollTiers.TierOf(spell.Key.Value);
            s.includedInEarlyAccess = true;
            s.basePrice = tier == 1 ? ScrollTiers.FirstTierPrice : ScrollTiers.SecondTierPrice;
            s.itemQuality = tier == 1 ? ItemQuality.Epic : ItemQuality.Legendary;
            return s;
        }

        /// <summary>
        /// Every modifier list a cloned item can act through, emptied.
        ///
        /// An item sitting in the bag runs its equip and inventory modifiers, so leaving any of these
        /// lists populated would graft the donor's effects onto the player carrying it.
        /// </summary>
        static void StripInheritedEffects(ItemDefinition d)
        {
            // Each list is replaced with a new empty list, never null, so code that iterates them
            // finds nothing to apply.
            d.modifiersOnEquipNew = new List<ModifierContainer>();
            d.modifiersOnInventoryNew = new List<ModifierContainer>();
            d.modifiersOnAttachToItem = new List<ItemModifierContainer>();
            d.removeStatusOnConsume = new List<EntityAttributes>();
            d.addStatusOnConsume = new List<ApplyStatusContainer>();
            d.buffsOnConsume = new List<BuffDefinition>();
            d.valueChangeOnItemConsume = new List<ItemConsumeContainer>();
            d.resourceOnConsume = new List<WorldResourceModifierContainer>();
            d.recipesTaughtOnConsume = new List<RecipeId>();
            d.baseAttributes = new List<ItemAttributeContainer>();
            // The caliber change is reset along with the lists, since it is also something the
            // donor would pass on.
            d.modifiesCaliber = CaliberTypes.None;
        }

        /// <summary>
        /// Clone-derived content must never inherit vanilla progression state.
        /// A donor marked deprecated remains valid as the base of an item defined here.
        /// </summary>
        static void ClearInheritedLifecycleFlags(ItemDefinition definition)
        {
            // Cleared on every clone, because donors such as an oath's base may themselves be
            // flagged.
            definition.deprecated = false;
            definition.unlocksCheckpointWhenBroughtToChurch = false;
        }

        /// <summary>
        /// The enchantment's text color: a hue for the spell's category, or for its element.
        /// </summary>
        static Color RowColor(SpellDefinition spell)
        {
            // Category is checked before element: Transform gets lavender, Payload and Segment get
            // amber, and only other categories fall through to the element switch.
            if (spell.Category == SpellCategory.Transform)
                return new Color(0.72f, 0.66f, 0.95f);
            if (spell.Category == SpellCategory.Payload || spell.Category == SpellCategory.Segment)
                return new Color(0.95f, 0.78f, 0.45f);

            // An element the switch does not list falls back to white.
            switch (spell.Projectile.Element)
            {
                case ElementKind.Fire: return new Color(1f, 0.55f, 0.25f);
                case ElementKind.Frost: return new Color(0.55f, 0.8f, 1f);
                case ElementKind.Holy: return new Color(1f, 0.95f, 0.72f);
                case ElementKind.Dark: return new Color(0.7f, 0.45f, 0.95f);
                case ElementKind.Electric: return new Color(0.85f, 0.9f, 0.35f);
                case ElementKind.Poison: return new Color(0.6f, 0.9f, 0.4f);
                case ElementKind.Explosive: return new Color(0.95f, 0.7f, 0.45f);
                default: return Color.white;
            }
        }

        // ------------------------------------------------------------ sourcing

        static ItemDefinition _scrollBase;

        static WeaponSO FindStaffBase(StaffDefinition kind)
        {
            // The kind's own body is accepted when it is an enchantable WeaponSO with a prefab;
            // usableByPlayer is not required on this path.
            if (AssetAccess.GetAsset(kind.Body) is WeaponSO direct
                && direct.TypeIsEnchantable && direct.prefab != null) return direct;

            // An unusable body degrades to the scan rather than producing a mod with no staff at all.
            Plugin.Log.LogWarning($"The body of '{kind.ItemKey}' was unusable as a staff base; falling back to a scan.");
            // The scan returns the first player-usable, enchantable weapon with a prefab, in
            // database order.
            List<ItemDefinition> all = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] is WeaponSO w && w.usableByPlayer && w.TypeIsEnchantable && w.prefab != null) return w;
            }
            return null;
        }

        /// <summary>
        /// A vanilla item to base scrolls on.
        ///
        /// Prefer one whose use type is AmmoReload; otherwise fall back to the first item with artwork.
        /// </summary>
        static ItemDefinition FindScrollBase()
        {
            // Walks the raw database once, returning early on the first match.
            List<ItemDefinition> all = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList();
            ItemDefinition fallback = null;

            for (int i = 0; i < all.Count; i++)
            {
                ItemDefinition d = all[i];
                // Null entries and items without artwork are never chosen.
                if (d == null || d.artwork == null) continue;
                // The first AmmoReload item with artwork wins at once.
                if (d.useType == UseType.AmmoReload) return d;
                // Only the first item with artwork is kept as the fallback.
                if (fallback == null) fallback = d;
            }

            // The warning appears only when the fallback is used. When the database has no item
            // with artwork, null is returned and BuildScroll throws.
            if (fallback != null)
            {
                Plugin.Log.LogWarning(
                    $"No vanilla enchantment item found; cloning '{fallback.name}' instead so " +
                    "scrolls still have valid serialized data.");
            }
            return fallback;
        }
    }
}
