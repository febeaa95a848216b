/*
 * Marks a misspelled word in the editor and supplies its context-menu entries: Learn and Forget
 * first, then spelling suggestions. The list is built on the first command-info query, the one
 * that comes with a null text array, and stays cached until the message changes to a different
 * word. Choosing an entry either teaches or forgets the word through a SpellChecker opened on
 * dictionaryFolder, or replaces instances of the word through IUpdateText. Each SpellChecker is
 * created for a single operation and disposed in a finally block.
 */
using EnvDTE;
using EnvDTE80;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using SqlConformance.Library.SpellChecking;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Core.Monads;
using Core.Numbers;
using Core.Strings;
using Core.Collections;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static Core.Monads.MonadFunctions;

namespace TSqlCop.Ssms.Markers
{
    public class SpellCheckMarker : Marker
    {
        /// <summary>
        /// Fixed slots at the head of the suggestion list; ExecMarkerCommand treats every index
        /// from 2 upward as a suggestion.
        /// </summary>
        protected const int INDEX_LEARN_WORD = 0;
        protected const int INDEX_FORGET_WORD = 1;
        protected ListString misspelledWord;
        /// <summary>
        /// Stays empty until the first command-info query, and is emptied again when Message
        /// changes to another word.
        /// </summary>
        protected IMaybe<List<String>> anySuggestions;
        protected string dictionaryFolder;
        protected IUpdateText updateText;

        public SpellCheckMarker(string misspelledWord, Segment segment, string dictionaryFolder, IUpdateText updateText)
        {
            this.misspelledWord = new ListString(misspelledWord, "; ", true);
            Segment = segment;
            this.dictionaryFolder = dictionaryFolder;
            this.updateText = updateText;
            anySuggestions = none<List<string>>();
        }

        public override int MarkerType => (int)MARKERTYPE.MARKER_OTHER_ERROR;
        public override Segment Segment { get; }
        public override string Message
        {
            get => misspelledWord;
            set
            {
                // Suggestions cached for another word don't fit the new one.
                if (value != Message)
                    anySuggestions = none<List<string>>();
                misspelledWord.Text = value;
            }
        }

        /// <summary>
        /// Writes the tip only when the caller supplies at least one slot; a null or empty array is
        /// left untouched, and S_OK is returned either way.
        /// </summary>
        public override int GetTipText(IVsTextMarker pMarker, string[] pbstrText = null)
        {
            if (pbstrText?.Length > 0)
                pbstrText[0] = $"{misspelledWord} misspelled";

            return VSConstants.S_OK;
        }

        /// <summary>
        /// A call with null pbstrText only prepares the list; later calls ask for entry iItem.
        /// </summary>
        public override int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
        {
            if (pbstrText == null)
            {
                // The list is built only once; if no SpellChecker can be created, it stays empty
                // and the later calls show no entries. For example, if Suggest gives "the" and
                // "ten" for "teh", the list becomes Learn "teh", Forget "teh", the, ten, and iItem
                // 2 is "the".
                if (anySuggestions.IsNone && SpellChecker.Create(dictionaryFolder).If(out var spellChecker))
                {
                    try
                    {
                        var suggestions = spellChecker.Suggest(misspelledWord);
                        suggestions.Insert(INDEX_LEARN_WORD, $"Learn \"{misspelledWord}\"");
                        suggestions.Insert(INDEX_FORGET_WORD, $"Forget \"{misspelledWord}\"");
                        anySuggestions = suggestions.Some();
                    }
                    finally
                    {
                        spellChecker.Dispose();
                    }
                }

                return VSConstants.S_OK;
            }
            else
            {
                if (anySuggestions.If(out var suggestions))
                {
                    // An index past the end returns S_OK without writing any text or flags.
                    if (iItem > (suggestions.Count - 1))
                        return VSConstants.S_OK;

                    pbstrText[0] = suggestions[iItem];
                    pcmdf[0] = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                }

                return VSConstants.S_OK;
            }
        }

        protected void learnMisspelledWord()
        {
            if (SpellChecker.Create(dictionaryFolder).If(out var spellChecker))
            {
                try
                {
                    spellChecker.Learn(misspelledWord);
                    // Analyzing is set back on only after the word has been learned.
                    updateText.Analyzing = true;
                }
                finally
                {
                    spellChecker.Dispose();
                }
            }
        }

        protected void forgetMisspelledWord()
        {
            if (SpellChecker.Create(dictionaryFolder).If(out var spellChecker))
            {
                try
                {
                    spellChecker.Forget(misspelledWord);
                }
                finally
                {
                    spellChecker.Dispose();
                }
            }
        }

        public override int ExecMarkerCommand(IVsTextMarker pMarker, int iItem)
        {
            if (anySuggestions.If(out var suggestions))
            {
                // An iItem outside the cached list is ignored, as is every call made before the
                // list exists.
                if (iItem.Between(0).Until(suggestions.Count))
                {
                    switch (iItem)
                    {
                        case INDEX_LEARN_WORD:
                            learnMisspelledWord();
                            break;

                        case INDEX_FORGET_WORD:
                            forgetMisspelledWord();
                            break;

                        // Analyzing is off while UpdateAllTexts rewrites all the segments
                        // SegmentsFromWordInstance returns for the word, not only this marker's
                        // segment, and is turned on again afterwards.
                        default:
                            var suggestedWord = suggestions[iItem];
                            updateText.Analyzing = false;
                            updateText.UpdateAllTexts(misspelledWord, suggestedWord, SpellChecker.SegmentsFromWordInstance(misspelledWord));
                            updateText.Analyzing = true;
                            break;
                    }
                }
            }

            return VSConstants.S_OK;
        }
    }
}
