// Stand-in for the content library plug-in: per-language names, descriptions and flavour lines of declared content.
using System;
using System.Collections.Generic;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Texts by content key and language code ("en", "zh-CN", "zh-TW", ...), given before anything
    /// is built. At the build the "en" text replaces the field a builder set. At each seal the texts
    /// go to the game's localization as terms of a source of the library's own, with a column for
    /// each language the game's sources carry: "Items/&lt;key&gt;", "Items/&lt;key&gt;_Description",
    /// "Items/&lt;key&gt;_Flavor" and "EnchantmentDefinitions/&lt;key&gt;" (a built item or enchantment
    /// is named after its key), so the game shows them in its current language.
    /// </summary>
    public static class ContentTexts
    {
        private const string English = "en";

        /// <summary>By term, then by language code.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Terms
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        private static LanguageSourceData _source;

        public static bool SetItemName(string itemKey, string languageCode, string text)
            => Set("Items/" + itemKey, itemKey, languageCode, text);

        public static bool SetItemDescription(string itemKey, string languageCode, string text)
            => Set("Items/" + itemKey + "_Description", itemKey, languageCode, text);

        public static bool SetItemFlavor(string itemKey, string languageCode, string text)
            => Set("Items/" + itemKey + "_Flavor", itemKey, languageCode, text);

        public static bool SetEnchantmentName(string enchantmentKey, string languageCode, string text)
            => Set("EnchantmentDefinitions/" + enchantmentKey, enchantmentKey, languageCode, text);

        private static bool Set(string term, string key, string languageCode, string text)
        {
            if (!ContentKey.IsWellFormed(key) || string.IsNullOrEmpty(languageCode) || text == null)
            {
                return false;
            }
            if (!Terms.TryGetValue(term, out Dictionary<string, string> byLanguage))
            {
                byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Terms[term] = byLanguage;
            }
            byLanguage[languageCode] = text;
            return true;
        }

        internal static void ApplyEnglish(string key, ItemDefinition item)
        {
            item.displayName = EnglishOf("Items/" + key) ?? item.displayName;
            item.description = EnglishOf("Items/" + key + "_Description") ?? item.description;
            item.flavor = EnglishOf("Items/" + key + "_Flavor") ?? item.flavor;
        }

        internal static void ApplyEnglish(string key, EnchantmentDefinition enchantment)
        {
            enchantment.enchantmentName = EnglishOf("EnchantmentDefinitions/" + key) ?? enchantment.enchantmentName;
        }

        /// <summary>Gives every text to the game's localization, replacing what an earlier seal gave.</summary>
        internal static void Publish()
        {
            if (_source != null)
            {
                LocalizationManager.RemoveSource(_source);
            }
            _source = new LanguageSourceData();
            foreach (LanguageSourceData game in LocalizationManager.Sources)
            {
                foreach (LanguageData language in game.mLanguages)
                {
                    if (language != null && _source.GetLanguageIndexFromCode(language.Code) < 0)
                    {
                        _source.mLanguages.Add(new LanguageData { Name = language.Name, Code = language.Code });
                    }
                }
            }
            foreach (KeyValuePair<string, Dictionary<string, string>> term in Terms)
            {
                TermData data = _source.AddTerm(term.Key, eTermType.Text);
                for (int i = 0; i < _source.mLanguages.Count; i++)
                {
                    term.Value.TryGetValue(_source.mLanguages[i].Code ?? string.Empty, out data.Languages[i]);
                }
            }
            LocalizationManager.AddSource(_source);
        }

        private static string EnglishOf(string term)
            => Terms.TryGetValue(term, out Dictionary<string, string> byLanguage) && byLanguage.TryGetValue(English, out string text)
                ? text
                : null;
    }
}
