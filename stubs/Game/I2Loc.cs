// Stand-in for the I2 Localization library the game ships: sources of terms, languages and lookups by term.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public enum eTermType
    {
        Text,
    }

    public class LanguageData
    {
        public string Name;
        public string Code;
    }

    public class TermData
    {
        public string Term;
        public eTermType TermType;
        public string[] Languages = new string[0];

        /// <summary>
        /// This stub returns the raw column text; I2's version also resolves the specialization
        /// argument against variants stored in the text, which this stub ignores.
        /// </summary>
        public string GetTranslation(int idx, string specialization = null, bool editMode = false)
        {
            return Languages != null && idx >= 0 && idx < Languages.Length ? Languages[idx] : null;
        }
    }

    /// <summary>A set of terms, each with one column per language of the source.</summary>
    public class LanguageSourceData
    {
        public List<LanguageData> mLanguages = new List<LanguageData>();
        public List<TermData> mTerms = new List<TermData>();
        public Dictionary<string, TermData> mDictionary = new Dictionary<string, TermData>();

        public TermData AddTerm(string term, eTermType termType, bool SaveSourceAsset = true)
        {
            TermData data = GetTermData(term);
            if (data != null) return data;
            data = new TermData { Term = term, TermType = termType, Languages = new string[mLanguages.Count] };
            mTerms.Add(data);
            mDictionary[term] = data;
            return data;
        }

        public void UpdateDictionary(bool force = false)
        {
            mDictionary.Clear();
            for (int i = 0; i < mTerms.Count; i++)
            {
                if (mTerms[i] != null && mTerms[i].Term != null) mDictionary[mTerms[i].Term] = mTerms[i];
            }
        }

        public TermData GetTermData(string term, bool allowCategoryMistmatch = false)
        {
            if (string.IsNullOrEmpty(term)) return null;
            if (mDictionary.TryGetValue(term, out TermData data)) return data;
            if (allowCategoryMistmatch)
            {
                string bare = term.Substring(term.LastIndexOf('/') + 1);
                foreach (KeyValuePair<string, TermData> pair in mDictionary)
                {
                    if (pair.Key.Substring(pair.Key.LastIndexOf('/') + 1) == bare) return pair.Value;
                }
            }
            return null;
        }

        public int GetLanguageIndexFromCode(string Code, bool exactMatch = true)
        {
            for (int i = 0; i < mLanguages.Count; i++)
            {
                string code = mLanguages[i] != null ? mLanguages[i].Code : null;
                if (code == null || Code == null) continue;
                if (string.Compare(code, Code, System.StringComparison.OrdinalIgnoreCase) == 0) return i;
            }
            if (!exactMatch && Code != null && Code.Length >= 2)
            {
                for (int i = 0; i < mLanguages.Count; i++)
                {
                    string code = mLanguages[i] != null ? mLanguages[i].Code : null;
                    if (code != null && code.Length >= 2 && string.Compare(code, 0, Code, 0, 2, System.StringComparison.OrdinalIgnoreCase) == 0) return i;
                }
            }
            return -1;
        }

        public int GetLanguageIndex(string language)
        {
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if (mLanguages[i] != null && mLanguages[i].Name == language) return i;
            }
            return -1;
        }
    }

    public static class LocalizationManager
    {
        /// <summary>The loaded sources; the game's own comes first, with the languages it offers.</summary>
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData>
        {
            new LanguageSourceData
            {
                mLanguages =
                {
                    new LanguageData { Name = "English", Code = "en" },
                    new LanguageData { Name = "Chinese (Simplified)", Code = "zh-CN" },
                    new LanguageData { Name = "Chinese (Traditional)", Code = "zh-TW" },
                },
            },
        };

        public static string CurrentLanguage { get; set; } = "English";
        public static string CurrentLanguageCode { get; set; } = "en";

        /// <summary>The device's language, by the name the game's languages go by.</summary>
        public static string GetCurrentDeviceLanguage(bool force = false)
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified:
                    return "Chinese (Simplified)";
                case SystemLanguage.ChineseTraditional:
                    return "Chinese (Traditional)";
            }
            return Application.systemLanguage.ToString();
        }

        public static void AddSource(LanguageSourceData source)
        {
            if (source != null && !Sources.Contains(source)) Sources.Add(source);
        }

        public static void RemoveSource(LanguageSourceData source)
        {
            Sources.Remove(source);
        }

        /// <summary>
        /// The body is empty here, unlike I2, where this call relocalizes every Localize component
        /// and raises the localization event.
        /// </summary>
        public static void LocalizeAll(bool Force = false)
        {
        }

        /// <summary>The term in the current language from the first source that has it, or null.</summary>
        public static string GetTermTranslation(string Term, bool FixForRTL = true, int maxLineLengthAtRTL = 0,
            bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null,
            string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            // The RTL and parameter arguments are ignored in this stub, whereas I2 fixes
            // right-to-left text and applies localization parameters to the result when asked.
            string language = overrideLanguage ?? CurrentLanguage;
            for (int s = 0; s < Sources.Count; s++)
            {
                LanguageSourceData source = Sources[s];
                TermData term = source != null ? source.GetTermData(Term) : null;
                if (term == null) continue;
                int index = source.GetLanguageIndex(language);
                if (index < 0 && overrideLanguage == null) index = source.GetLanguageIndexFromCode(CurrentLanguageCode);
                string text = term.GetTranslation(index);
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return null;
        }
    }
}
