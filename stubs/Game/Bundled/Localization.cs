// Stand-in for the game's bundled localization library (I2.Loc); not that library's code.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public class TermData
    {
        public string Term;
        public string Text;
    }

    /// <summary>Known terms and their text. A term that has no text answers its own key.</summary>
    public static class LocalizationManager
    {
        static readonly Dictionary<string, TermData> Terms = new Dictionary<string, TermData>();

        /// <summary>The term's data, or null if the term is unknown.</summary>
        public static TermData GetTermData(string term) => term != null && Terms.TryGetValue(term, out TermData data) ? data : null;

        /// <summary>The term's text, or the term itself when it has none.</summary>
        public static string GetTranslation(string term) => GetTermData(term)?.Text ?? term;

        /// <summary>Stand-in helper for the host or a test: adds (or replaces) a term and its text.</summary>
        public static TermData AddTerm(string term, string text)
        {
            var data = new TermData { Term = term, Text = text };
            Terms[term] = data;
            return data;
        }
    }

    /// <summary>Names the term shown by the text on its GameObject.</summary>
    public class Localize : MonoBehaviour
    {
        public string Term { get; set; }

        /// <summary>Sets the term; a known term also puts its text on the GameObject's text component, an unknown one leaves the text.</summary>
        public void SetTerm(string primary)
        {
            Term = primary;
            TermData data = LocalizationManager.GetTermData(primary);
            TMPro.TMP_Text label = GetComponent<TMPro.TMP_Text>();
            if (data != null && label != null) label.text = data.Text ?? primary;
        }
    }

    /// <summary>The terms the plug-in reads, each answering its text (or its key).</summary>
    public static class ScriptLocalization
    {
        public static string NPCName_Bernard => LocalizationManager.GetTranslation(nameof(NPCName_Bernard));
        public static string Wedding_Ceremony_D6 => LocalizationManager.GetTranslation(nameof(Wedding_Ceremony_D6));
        public static string Wedding_Ceremony_D7 => LocalizationManager.GetTranslation(nameof(Wedding_Ceremony_D7));
    }
}
