/*
 * Creates a PromptOptions subtype with keywords, choosing the layout by product language. For four
 * languages read from ResourceStrings, the local keywords and their shortcuts are written into the
 * message text, and the joined global keywords go to the options constructor. For all other
 * languages, each keyword is added to Keywords with its global and local names.
 */
namespace Embedded
{
    using System;
    using System.Globalization;
    using System.Linq;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Runtime;

    internal static class PromptOptionsFactory
    {
        public static T CreateKeywordPrompt<T>(string message, string[] globalKeywords, string[] localKeywords, char[] shortcuts) where T : PromptOptions
        {
            T result;
            DynamicLinker linker = SystemObjects.DynamicLinker;
            int lcid = linker.ProductLcid;
            // ProductLcid is turned into a three-letter Windows language name and upper-cased
            // before it is compared with the resource values.
            CultureInfo culture = new CultureInfo(lcid);
            string languageName = culture.ThreeLetterWindowsLanguageName.ToUpperInvariant();
            bool useInlineKeywords = false;
            if (languageName == ResourceStrings.ReadString(582) ||
                languageName == ResourceStrings.ReadString(589) ||
                languageName == ResourceStrings.ReadString(596) ||
                languageName == ResourceStrings.ReadString(603))
            {
                useInlineKeywords = true;
            }

            if (useInlineKeywords)
            {
                string text = Environment.NewLine + message;
                if (localKeywords.Any())
                {
                    text = text + ResourceStrings.ReadString(610) + FormatKeywordList(localKeywords, shortcuts) + ResourceStrings.ReadString(615);
                    // T needs a (string, string) constructor here and a (string) constructor in
                    // the other branches, because Activator.CreateInstance picks the constructor
                    // by argument list and throws when none matches.
                    result = (T)Activator.CreateInstance(typeof(T), new object[] { text, JoinKeywords(globalKeywords) });
                }
                else
                {
                    result = (T)Activator.CreateInstance(typeof(T), new object[] { text });
                }
            }
            else
            {
                result = (T)Activator.CreateInstance(typeof(T), new object[] { Environment.NewLine + message });
                // localKeywords is read with the same index as globalKeywords, so it must be at
                // least as long; the local name also serves as the display name.
                for (int i = 0; i < globalKeywords.Count(); i++)
                {
                    result.Keywords.Add(globalKeywords[i], localKeywords[i], localKeywords[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Each entry is the keyword followed by its shortcut between two resource strings, with a
        /// separator between entries but not after the last; shortcuts must be at least as long as
        /// localKeywords.
        /// </summary>
        private static string FormatKeywordList(string[] localKeywords, char[] shortcuts)
        {
            string text = string.Empty;
            for (int i = 0; i < localKeywords.Count(); i++)
            {
                string keyword = localKeywords[i];
                char shortcut = shortcuts[i];
                text = string.Concat(new object[] { text, keyword, ResourceStrings.ReadString(618), shortcut, ResourceStrings.ReadString(621) });
                if (i != localKeywords.Count() - 1)
                {
                    text += ResourceStrings.ReadString(624);
                }
            }
            return text;
        }

        /// <summary>
        /// Joins the global keywords with a resource separator between them; an empty array gives
        /// an empty string.
        /// </summary>
        private static string JoinKeywords(string[] globalKeywords)
        {
            string text = string.Empty;
            for (int i = 0; i < globalKeywords.Count(); i++)
            {
                string keyword = globalKeywords[i];
                text += keyword;
                if (i != globalKeywords.Count() - 1)
                {
                    text += ResourceStrings.ReadString(627);
                }
            }
            return text;
        }
    }
}
