// Stand-in for the content library plug-in: per-language names and descriptions of declared content.
using System;
using System.Collections.Generic;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Texts by content key and language code ("en", "zh-CN", "zh-TW", ...). They may be given
    /// before anything is built. The "en" text replaces the field a builder set. Item names are
    /// also given to the game's localization as "Items/&lt;key&gt;" (a built item is named after its
    /// key), so the game shows them in its current language.
    /// </summary>
    public static class ContentTexts
    {
        private enum Field
        {
            ItemName,
            ItemDescription,
            ItemFlavor,
            EnchantmentName,
        }

        private static readonly Dictionary<(Field, string), Dictionary<string, string>> Texts
            = new Dictionary<(Field, string), Dictionary<string, string>>();

        private const string English = "en";

        public static bool SetItemName(string itemKey, string languageCode, string text)
            => Set(Field.ItemName, itemKey, languageCode, text);

        public static bool SetItemDescription(string itemKey, string languageCode, string text)
            => Set(Field.ItemDescription, itemKey, languageCode, text);

        public static bool SetItemFlavor(string itemKey, string languageCode, string text)
            => Set(Field.ItemFlavor, itemKey, languageCode, text);

        public static bool SetEnchantmentName(string enchantmentKey, string languageCode, string text)
            => Set(Field.EnchantmentName, enchantmentKey, languageCode, text);

        private static bool Set(Field field, string key, string languageCode, string text)
        {
            if (!ContentKey.IsWellFormed(key) || string.IsNullOrEmpty(languageCode) || text == null)
            {
                return false;
            }
            if (!Texts.TryGetValue((field, key), out Dictionary<string, string> byLanguage))
            {
                byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Texts[(field, key)] = byLanguage;
            }
            byLanguage[languageCode] = text;
            if (field == Field.ItemName)
            {
                SetTerm("Items/" + key, languageCode, text);
            }

            // A text given after the build still reaches the built content.
            if (languageCode.Equals(English, StringComparison.OrdinalIgnoreCase))
            {
                if (field == Field.EnchantmentName)
                {
                    if (ContentManifest.TryGetEnchantment(key, out EnchantmentDefinition enchantment))
                    {
                        ApplyEnglish(key, enchantment);
                    }
                }
                else if (ContentManifest.TryGetItem(key, out ItemDefinition item))
                {
                    ApplyEnglish(key, item);
                }
            }
            return true;
        }

        private static LanguageSourceData _source;

        /// <summary>Writes one column of a term in the library's own source, adding the language if new.</summary>
        private static void SetTerm(string term, string languageCode, string text)
        {
            if (_source == null)
            {
                _source = new LanguageSourceData();
                LocalizationManager.AddSource(_source);
            }
            int column = _source.GetLanguageIndexFromCode(languageCode);
            if (column < 0)
            {
                _source.mLanguages.Add(new LanguageData { Name = languageCode, Code = languageCode });
                column = _source.mLanguages.Count - 1;
                foreach (TermData existing in _source.mTerms)
                {
                    Array.Resize(ref existing.Languages, _source.mLanguages.Count);
                }
            }
            TermData data = _source.AddTerm(term, eTermType.Text);
            if (data.Languages.Length < _source.mLanguages.Count)
            {
                Array.Resize(ref data.Languages, _source.mLanguages.Count);
            }
            data.Languages[column] = text;
        }

        internal static void ApplyEnglish(string key, ItemDefinition item)
        {
            string text;
            if ((text = EnglishOf(Field.ItemName, key)) != null)
            {
                item.displayName = text;
            }
            if ((text = EnglishOf(Field.ItemDescription, key)) != null)
            {
                item.description = text;
            }
            if ((text = EnglishOf(Field.ItemFlavor, key)) != null)
            {
                item.flavor = text;
            }
        }

        internal static void ApplyEnglish(string key, EnchantmentDefinition enchantment)
        {
            string text = EnglishOf(Field.EnchantmentName, key);
            if (text != null)
            {
                enchantment.enchantmentName = text;
            }
        }

        private static string EnglishOf(Field field, string key)
            => Texts.TryGetValue((field, key), out Dictionary<string, string> byLanguage)
               && byLanguage.TryGetValue(English, out string text)
                ? text
                : null;
    }
}
