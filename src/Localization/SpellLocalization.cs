using System;
using System.Collections.Generic;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.ContentLib;
using UnholyRites.Content;
using UnholyRites.Spells;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Localization
{
    // Feeds the mod's name and description strings to the game's own I2
    // Localization source, so they translate the way every vanilla string does.
    //
    // Three languages, one switch: the language follows the option menu. The
    // mod's source carries the language set of the game's own sources, so every
    // language the game offers gets a column.
    internal static class SpellLocalization
    {
        private const string EnglishLanguage = "English";
        private const string ChineseLanguage = "Chinese";

        private static LanguageSourceData _source;

        // The last handler the game called, so it can be taken off again.
        private static AsyncAssetLoading.OnLanguageChange _handler;

        // Builds the source and hands it to I2. Never throws: a mod that cannot
        // reach the game's localizer still has to boot, with English strings.
        internal static void Register()
        {
            // A second call keeps the existing source instead of adding a duplicate to I2.
            if (_source != null)
            {
                return;
            }

            try
            {
                _source = BuildSource();
                if (_source == null)
                {
                    return;
                }

                // The source has to be in I2 before LocalizeAll, or the refresh would not see the
                // mod's terms.
                LocalizationManager.AddSource(_source);

                // LocalizeAll rewrites everything already on screen with the new
                // source rather than leaving it behind.
                LocalizationManager.LocalizeAll(true);

                // Settle the read language now, so the first scene does not start
                // in English and get corrected later.
                FollowGameLanguage();

                // And from here on: the game changes languages without a restart.
                HookLanguageChange();

                // This runs after FollowGameLanguage, so the log shows the settled language rather
                // than the default.
                Plugin.Log.LogInfo(
                    $"Localization registered: {_source.mTerms.Count} terms across " +
                    $"{_source.mLanguages.Count} languages. Current: " +
                    $"{LocalizationManager.CurrentLanguage} " +
                    $"({LocalizationManager.CurrentLanguageCode}), " +
                    $"mod text in {SpellText.Language}");
            }
            catch (Exception error)
            {
                // Taking the source back out of I2 and clearing the field lets a later Register
                // call try again from scratch.
                if (_source != null) LocalizationManager.RemoveSource(_source);
                _source = null;
                Plugin.Log.LogError(
                    $"Could not register localization; names will fall back to English: {error}");
            }
        }

        // One data set carrying every language the game's sources carry, with a
        // column per language for each term.
        private static LanguageSourceData BuildSource()
        {
            List<LanguageData> languages = MirrorGameLanguages();
            // The list is empty when LocalizationManager has no sources yet, or none of them lists
            // a language.
            if (languages.Count == 0)
            {
                // The game has no language sources yet: there is no language set
                // to mirror.
                Plugin.Log.LogWarning(
                    "The game has no language sources yet; localization was not registered.");
                return null;
            }

            var source = new LanguageSourceData
            {
                mLanguages = languages,
                mTerms = new List<TermData>()
            };

            AddTerm(source, "UnholyRites/VialRefused", SpellTerms.VialRefused);
            AddTerm(source, "UnholyRites/RitualBroken", SpellTerms.RitualBroken);
            AddTerm(source, "UnholyRites/ManaShort", SpellTerms.ManaShort);
            AddTerm(source, "UnholyRites/BloodShort", SpellTerms.BloodShort);
            AddTerm(source, "UnholyRites/BloodSpent", SpellTerms.BloodSpent);
            AddTerm(source, "UnholyRites/StaffEmpty", SpellTerms.StaffEmpty);

            // The staves' hints are filed under the game's own "TutorialHints"
            // category, so they ride the game's hint system.
            AddTerm(source, "TutorialHints/UnholyRites_Staff", SpellTerms.StaffHint);
            AddTerm(source, "TutorialHints/UnholyRites_Order", SpellTerms.OrderHint);

            AddTerm(source, "UnholyRites/AllLeftOut", SpellTerms.AllLeftOut);
            AddTerm(source, "UnholyRites/ChantReleased", SpellTerms.ChantReleased);

            // Mutates the term dictionary, so it runs after every term is in.
            source.UpdateDictionary(true);

            return source;
        }

        // Hands the names, descriptions and flavor lines of the mod's content -
        // enchantments, scrolls, vials, recipe pages, gear and staves - to the
        // content library, in all three languages.
        internal static void GiveContentTexts()
        {
            foreach (KeyValuePair<string, SpellTerms.Entry> spell in SpellTerms.SpellNames)
            {
                string spellKey = spell.Key;
                Give(ContentTexts.SetEnchantmentName, SpellContent.EnchantmentKey(spellKey), spell.Value);
                string scrollKey = SpellContent.ScrollKey(spellKey);
                Give(ContentTexts.SetItemName, scrollKey, SpellTerms.RuneName(spell.Value));
                Give(ContentTexts.SetItemDescription, scrollKey, DescribeScroll(spellKey));
            }

            for (int i = 0; i < SealedVials.All.Length; i++)
            {
                SealedVials.Kind vial = SealedVials.All[i];
                GiveItem(vial.ItemKey, SpellTerms.VialText(vial.Spell));
            }

            for (int i = 0; i < RecipePages.All.Length; i++)
            {
                RecipePages.Page page = RecipePages.All[i];
                Give(ContentTexts.SetItemName, page.ItemKey, SpellTerms.PageName(page.Spell));
                Give(ContentTexts.SetItemDescription, page.ItemKey, SpellTerms.PageDescription(page.Spell));
            }

            GiveItem("branedor.sulfur.unholy_rites:martyr_beads", SpellTerms.BeadsText());
            GiveItem("branedor.sulfur.unholy_rites:penitent_robe", SpellTerms.RobeText());
            GiveItem("branedor.sulfur.unholy_rites:sigil_stake", SpellTerms.StakeText());

            for (int i = 0; i < Oaths.Keys.Length; i++)
            {
                GiveItem(Oaths.Keys[i], SpellTerms.OathTextFor(Oaths.Keys[i]));
            }

            for (int i = 0; i < ManaChambers.Keys.Length; i++)
            {
                GiveItem(ManaChambers.Keys[i], SpellTerms.ChamberTextFor(ManaChambers.Keys[i]));
            }

            for (int i = 0; i < StaffDefinitions.All.Length; i++)
            {
                string itemKey = StaffDefinitions.All[i].ItemKey;
                SpellTerms.StaffText text = SpellTerms.StaffTextFor(itemKey);
                Give(ContentTexts.SetItemName, itemKey, text.Name);
                // Each language's description gets its own edit hint, joined by "<br>". English
                // never mixes into the Chinese columns.
                Give(ContentTexts.SetItemDescription, itemKey, new SpellTerms.Entry(
                    text.Description.English + "<br>" + SpellTerms.StaffEditHint.English,
                    text.Description.Chinese + "<br>" + SpellTerms.StaffEditHint.Chinese,
                    text.Description.Traditional + "<br>" + SpellTerms.StaffEditHint.Traditional));
                Give(ContentTexts.SetItemFlavor, itemKey, text.Flavor);
            }
        }

        /// <summary>
        /// Sets only a name and a description, with no flavor line.
        /// </summary>
        private static void GiveItem(string key, SpellTerms.ItemText text)
        {
            Give(ContentTexts.SetItemName, key, text.Name);
            Give(ContentTexts.SetItemDescription, key, text.Description);
        }

        /// <summary>
        /// Every entry is written under three codes: "en", "zh-CN" and "zh-TW".
        /// </summary>
        private static void Give(Func<string, string, string, bool> set, string key, SpellTerms.Entry entry)
        {
            set(key, "en", entry.English);
            set(key, "zh-CN", entry.Chinese);
            set(key, "zh-TW", entry.Traditional);
        }

        // A scroll's description: for a projectile, its element line in the
        // element's color; then the line naming the spell's kind; then what the
        // spell does.
        internal static SpellTerms.Entry DescribeScroll(string spellKey)
        {
            SpellTerms.Entry described;
            // A spell with no description of its own gets the generic attack description.
            SpellTerms.Entry whatItDoes = SpellTerms.SpellDescriptions.TryGetValue(spellKey, out described)
                ? described
                : SpellTerms.ScrollDescriptionAttack;

            // A spell the catalog does not know gets only its description, with no element or kind
            // line.
            if (!ContentBootstrap.Catalog.TryGet(new SpellKey(spellKey), out SpellDefinition definition) ||
                definition == null)
            {
                return whatItDoes;
            }

            string english = string.Empty;
            string chinese = string.Empty;
            string traditional = string.Empty;

            // The element line appears only for a projectile whose element has a label. Any other
            // spell starts with the kind line.
            if (definition.Category == SpellCategory.Projectile &&
                SpellTerms.Elements.TryGetValue(definition.Projectile.Element.ToString(), out SpellTerms.ElementLabel element))
            {
                english += Colored(element.Color, element.Name.English) + "<br>";
                chinese += Colored(element.Color, element.Name.Chinese) + "<br>";
                traditional += Colored(element.Color, element.Name.Traditional) + "<br>";
            }

            // Transform gets the transform line, the triggers (Payload and Segment) get the payload
            // line, and every other category gets the projectile line.
            SpellTerms.Entry kindLine =
                definition.Category == SpellCategory.Transform ? SpellTerms.CategoryTransform :
                definition.Category == SpellCategory.Payload || definition.Category == SpellCategory.Segment
                    ? SpellTerms.CategoryPayload
                    : SpellTerms.CategoryProjectile;

            return new SpellTerms.Entry(
                english + kindLine.English + "<br>" + whatItDoes.English,
                chinese + kindLine.Chinese + "<br>" + whatItDoes.Chinese,
                traditional + kindLine.Traditional + "<br>" + whatItDoes.Traditional);
        }

        private static string Colored(string hex, string text)
        {
            // The hex is passed without "#". For example, Colored("ff0000", "Fire") gives
            // "<color=#ff0000>Fire</color>".
            return "<color=#" + hex + ">" + text + "</color>";
        }

        // Maps an I2 language onto the language a title is read in -- by code
        // first, by name as the fallback. "Simplified Chinese" contains "Chinese",
        // so the name is checked for "Traditional" before settling on Chinese.
        internal static SpellLanguage LanguageOf(string code, string name)
        {
            if (!string.IsNullOrEmpty(code))
            {
                // A bare "zh" counts as Traditional, and so does "zh-TW" in any letter case. Every
                // other code starting with "zh" counts as Simplified, and any other non-empty code
                // counts as English. For example, "zh-CN" gives Chinese, "ZH" gives
                // TraditionalChinese, and "fr" gives English.
                if (string.Equals(code, "zh-TW", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "zh", StringComparison.OrdinalIgnoreCase))
                {
                    return SpellLanguage.TraditionalChinese;
                }

                return code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                    ? SpellLanguage.Chinese
                    : SpellLanguage.English;
            }

            // The name is only consulted when the code is null or empty. A name without "Chinese",
            // or a null name, falls through to English.
            if (name != null && name.IndexOf(ChineseLanguage, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (name.IndexOf("Traditional", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return SpellLanguage.TraditionalChinese;
                }

                return SpellLanguage.Chinese;
            }

            return SpellLanguage.English;
        }

        // The languages of the game's own sources, as far as they are loaded,
        // each once.
        private static List<LanguageData> MirrorGameLanguages()
        {
            var found = new List<LanguageData>();
            for (int i = 0; i < LocalizationManager.Sources.Count; i++)
            {
                LanguageSourceData source = LocalizationManager.Sources[i];
                // Skipping the mod's own source keeps its columns from being mirrored back into
                // itself.
                if (source == null || source.mLanguages == null || source == _source)
                {
                    continue;
                }

                for (int language = 0; language < source.mLanguages.Count; language++)
                {
                    LanguageData data = source.mLanguages[language];
                    // Languages are de-duplicated by name, ignoring case. The first source to list
                    // a name decides its code.
                    if (data == null || Contains(found, data.Name))
                    {
                        continue;
                    }

                    // This is a fresh object holding only the name and code, so the mod's list
                    // shares no LanguageData with the game's sources.
                    found.Add(new LanguageData {Name = data.Name, Code = data.Code});
                }
            }
            return found;
        }

        private static bool Contains(List<LanguageData> languages, string name)
        {
            for (int i = 0; i < languages.Count; i++)
            {
                if (string.Equals(languages[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // One column per language the source carries. A language that is not
        // recognized gets the English column, never an empty one.
        private static void AddTerm(LanguageSourceData source, string term, SpellTerms.Entry entry)
        {
            TermData data = source.AddTerm(term, eTermType.Text, true);
            // Column i belongs to mLanguages[i]. The array is sized to that list, so every
            // language gets exactly one slot.
            data.Languages = new string[source.mLanguages.Count];
            for (int i = 0; i < source.mLanguages.Count; i++)
            {
                LanguageData language = source.mLanguages[i];
                // A null language entry has no code and no name, so it gets the English text.
                data.Languages[i] = entry.In(LanguageOf(language?.Code, language?.Name));
            }
        }

        // Follows the language the game currently reads.
        internal static void FollowGameLanguage()
        {
            SpellText.Language = LanguageOf(
                LocalizationManager.CurrentLanguageCode,
                LocalizationManager.CurrentLanguage);
        }

        private static void HookLanguageChange()
        {
            AsyncAssetLoading loader = StaticInstance<AsyncAssetLoading>.Instance;
            // A non-null handler means the event is already hooked, and hooking again would run
            // every change twice. Without a loader nothing is hooked, and later language switches
            // are not followed.
            if (loader == null || _handler != null)
            {
                return;
            }

            // The delegate is kept in a field so Unregister can take off this same instance.
            _handler = OnLanguageChanged;
            loader.onLanguageChange += _handler;
        }

        // Unbuild and build again, so every term carries the columns of the
        // languages the game now offers.
        private static void Rebuild()
        {
            try
            {
                if (_source != null)
                {
                    // The old source comes out of I2 and the field is cleared before building
                    // again. The mirror then reads only the game's sources.
                    LocalizationManager.RemoveSource(_source);
                    _source = null;
                }

                _source = BuildSource();
                if (_source == null)
                {
                    // If building fails, the mod has no source in I2 until the next language
                    // change or Register.
                    return;
                }

                LocalizationManager.AddSource(_source);
                LocalizationManager.LocalizeAll(true);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(
                    $"Could not rebuild localization for the new language: {error}");
            }
        }

        // Rebuilds the source, follows the new language and drops the staves'
        // cached text.
        internal static void OnLanguageChanged()
        {
            // Rebuild runs first so the new columns exist before the language is followed.
            // Invalidate runs last so staff text is recomputed in the new language.
            Rebuild();
            FollowGameLanguage();
            StaffProgram.Invalidate();
        }

        // Takes every string back out of I2. Without it a reload leaves the
        // first session's sources behind.
        internal static void Unregister()
        {
            AsyncAssetLoading loader = StaticInstance<AsyncAssetLoading>.Instance;
            if (loader != null && _handler != null)
            {
                loader.onLanguageChange -= _handler;
            }
            _handler = null;

            if (_source != null)
            {
                LocalizationManager.RemoveSource(_source);
                _source = null;
            }
        }

        internal static string EnglishName { get { return EnglishLanguage; } }
    }
}
