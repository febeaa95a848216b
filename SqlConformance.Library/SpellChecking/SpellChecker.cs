using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Core.Monads;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlConformance.Library.SqlConformance;
using static Core.Monads.AttemptFunctions;

namespace SqlConformance.Library.SpellChecking
{
    /// <summary>
    /// The dictionary of a folder's words.txt, one word a line; lookups ignore case. Learned and
    /// forgotten words are written to the file at once.
    /// </summary>
    public class SpellChecker : IDisposable
    {
        const string WORDS_FILE = "words.txt";
        const int MAXIMUM_DISTANCE = 2;
        const int MAXIMUM_SUGGESTIONS = 8;

        /// <summary>
        /// A word of letters, with apostrophes inside as in "isn't", not joined to digits or
        /// underscores.
        /// </summary>
        static readonly Regex word = new Regex(@"(?<![\p{L}\p{N}_])\p{L}+(?:'\p{L}+)*(?![\p{L}\p{N}_])");

        static volatile Dictionary<string, List<Segment>> wordInstances =
            new Dictionary<string, List<Segment>>(StringComparer.OrdinalIgnoreCase);

        readonly string wordsFile;
        readonly Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<int, List<string>> wordsByLength;

        SpellChecker(string wordsFile, IEnumerable<string> lines)
        {
            this.wordsFile = wordsFile;
            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                // Of words differing only in case, the lower-case one is suggested.
                if (!words.ContainsKey(line) || line == line.ToLowerInvariant())
                {
                    words[line] = line;
                }
            }
        }

        /// <summary>
        /// A failure when the folder has no words.txt.
        /// </summary>
        public static IResult<SpellChecker> Create(string dictionaryFolder) =>
            from wordsFile in tryTo(() => Path.Combine(dictionaryFolder, WORDS_FILE))
            from existing in File.Exists(wordsFile) ? wordsFile.Success() : $"No {WORDS_FILE} in {dictionaryFolder}".Failure<string>()
            from lines in tryTo(() => File.ReadAllLines(existing))
            select new SpellChecker(existing, lines);

        /// <summary>
        /// The segments of every instance of the word found misspelled by the last spelling check.
        /// </summary>
        public static IEnumerable<Segment> SegmentsFromWordInstance(string word) =>
            wordInstances.TryGetValue(word, out var segments) ? segments.ToArray() : new Segment[0];

        /// <summary>
        /// The dictionary's words within edit distance 2 (a swap of neighbours counts as one edit),
        /// nearest first; among equally near ones, first those with the same letters, then those sharing
        /// the most letters at the start and end with the word. At most 8.
        /// </summary>
        public List<string> Suggest(string word)
        {
            if (wordsByLength == null)
            {
                wordsByLength = words.Values.GroupBy(w => w.Length).ToDictionary(g => g.Key, g => g.ToList());
            }

            var lowerWord = word.ToLowerInvariant();
            var candidates = new List<(int distance, string word)>();
            for (var length = word.Length - MAXIMUM_DISTANCE; length <= word.Length + MAXIMUM_DISTANCE; length++)
            {
                if (wordsByLength.TryGetValue(length, out var sameLength))
                {
                    foreach (var candidate in sameLength)
                    {
                        var distance = editDistance(lowerWord, candidate.ToLowerInvariant());
                        if (distance > 0 && distance <= MAXIMUM_DISTANCE)
                        {
                            candidates.Add((distance, candidate));
                        }
                    }
                }
            }

            var letters = sorted(lowerWord);
            return candidates
                .OrderBy(c => c.distance)
                .ThenByDescending(c => sorted(c.word.ToLowerInvariant()) == letters)
                .ThenByDescending(c => sameEnds(lowerWord, c.word.ToLowerInvariant()))
                .ThenBy(c => c.word, StringComparer.OrdinalIgnoreCase)
                .Take(MAXIMUM_SUGGESTIONS)
                .Select(c => c.word)
                .ToList();
        }

        /// <summary>
        /// Adds the word to the dictionary and to words.txt.
        /// </summary>
        public void Learn(string word)
        {
            if (words.ContainsKey(word))
            {
                return;
            }

            words[word] = word;
            wordsByLength = null;
            File.AppendAllText(wordsFile, (endsWithNewLine() ? "" : Environment.NewLine) + word + Environment.NewLine);
        }

        /// <summary>
        /// Removes the word, in any case, from the dictionary and from words.txt.
        /// </summary>
        public void Forget(string word)
        {
            words.Remove(word);
            wordsByLength = null;
            var kept = File.ReadAllLines(wordsFile)
                .Where(l => !string.Equals(l.Trim(), word, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            File.WriteAllLines(wordsFile, kept);
        }

        public void Dispose()
        {
            words.Clear();
            wordsByLength = null;
        }

        /// <summary>
        /// Each word of the comments that the dictionary of the folder lacks, its message the word
        /// itself; nothing when the folder has no dictionary. The instances found are kept for
        /// SegmentsFromWordInstance.
        /// </summary>
        internal static IEnumerable<NonConformance> checkComments(string dictionaryFolder, IList<TSqlParserToken> tokens,
            TextLines lines)
        {
            var found = new List<NonConformance>();
            var instances = new Dictionary<string, List<Segment>>(StringComparer.OrdinalIgnoreCase);

            if (Create(dictionaryFolder).If(out var spellChecker))
            {
                using (spellChecker)
                {
                    var comments = tokens.Where(t => t.TokenType == TSqlTokenType.SingleLineComment ||
                        t.TokenType == TSqlTokenType.MultilineComment);
                    foreach (var comment in comments)
                    {
                        foreach (Match match in word.Matches(comment.Text))
                        {
                            if (match.Length > 1 && !spellChecker.words.ContainsKey(match.Value))
                            {
                                var segment = lines.Segment(comment.Offset + match.Index, match.Length);
                                found.Add(new NonConformance(ConfigurationType.Spelling, match.Value, segment));

                                if (!instances.TryGetValue(match.Value, out var segments))
                                {
                                    segments = new List<Segment>();
                                    instances[match.Value] = segments;
                                }

                                segments.Add(segment);
                            }
                        }
                    }
                }
            }

            wordInstances = instances;
            return found;
        }

        bool endsWithNewLine()
        {
            using (var stream = File.OpenRead(wordsFile))
            {
                if (stream.Length == 0)
                {
                    return true;
                }

                stream.Seek(-1, SeekOrigin.End);
                return stream.ReadByte() == '\n';
            }
        }

        static string sorted(string word) => new string(word.OrderBy(c => c).ToArray());

        /// <summary>
        /// How many letters the words share at their start plus at their end.
        /// </summary>
        static int sameEnds(string word, string other)
        {
            var start = 0;
            while (start < word.Length && start < other.Length && word[start] == other[start])
            {
                start++;
            }

            var end = 0;
            while (end < word.Length && end < other.Length && word[word.Length - 1 - end] == other[other.Length - 1 - end])
            {
                end++;
            }

            return start + end;
        }

        /// <summary>
        /// Levenshtein distance in which swapping two neighbouring letters also counts as one edit.
        /// </summary>
        static int editDistance(string source, string target)
        {
            var distances = new int[source.Length + 1, target.Length + 1];
            for (var i = 0; i <= source.Length; i++)
            {
                distances[i, 0] = i;
            }

            for (var j = 0; j <= target.Length; j++)
            {
                distances[0, j] = j;
            }

            for (var i = 1; i <= source.Length; i++)
            {
                for (var j = 1; j <= target.Length; j++)
                {
                    var cost = source[i - 1] == target[j - 1] ? 0 : 1;
                    var distance = Math.Min(Math.Min(distances[i - 1, j] + 1, distances[i, j - 1] + 1),
                        distances[i - 1, j - 1] + cost);
                    if (i > 1 && j > 1 && source[i - 1] == target[j - 2] && source[i - 2] == target[j - 1])
                    {
                        distance = Math.Min(distance, distances[i - 2, j - 2] + 1);
                    }

                    distances[i, j] = distance;
                }
            }

            return distances[source.Length, target.Length];
        }
    }
}
