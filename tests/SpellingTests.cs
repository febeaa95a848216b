/*
 * Each test instance writes a small words.txt dictionary into a new folder, and check runs only
 * the spelling check against it. The tests cover which comment words are found and where, how
 * learning and forgetting change the file, the order of suggestions, and running with no
 * dictionary.
 */
using System.IO;
using System.Linq;
using SqlConformance.Library.SpellChecking;
using SqlConformance.Library.SqlConformance;
using Xunit;

namespace Tests.Library
{
    /// <summary>
    /// In the library's collection: the instances found by a spelling check are shared.
    /// </summary>
    [Collection("Library")]
    public class SpellingTests
    {
        /// <summary>
        /// "coment" appears in both comments; "Coment" as a column name is outside comments and
        /// isn't found.
        /// </summary>
        const string SCRIPT = "-- a coment\nSELECT Coment FROM T; /* the coment\nisn't here */";

        readonly string dictionaryFolder = Fixture.NewFolder();

        public SpellingTests() =>
            File.WriteAllLines(Path.Combine(dictionaryFolder, "words.txt"), new[] { "A", "the", "isn't", "here", "comment", "content", "cement" });

        NonConformance[] check(string text) =>
            Fixture.Checked(text, Fixture.Configuration("checks = Spelling", dictionaryFolder)).NonConformances.ToArray();

        [Fact]
        public void CommentWordsMissingFromTheDictionaryAreFound()
        {
            var found = check(SCRIPT);

            Assert.Equal(new[] { "coment", "coment" }, found.Select(nc => nc.Message));
            Assert.All(found, nc => Assert.Equal(ConfigurationType.Spelling, nc.Type));
            Assert.Equal(new Segment(5, 6, 1, 6, 1, 12), found[0].Segment);
            Assert.Equal(new Segment(41, 6, 2, 30, 2, 36), found[1].Segment);
            // The word lookup ignores case: "Coment" returns both lower-case instances.
            Assert.Equal(found.Select(nc => nc.Segment), SpellChecker.SegmentsFromWordInstance("Coment"));
        }

        [Fact]
        public void LearnedWordsAreKnownUntilForgotten()
        {
            Assert.True(SpellChecker.Create(dictionaryFolder).If(out var spellChecker));
            using (spellChecker)
            {
                spellChecker.Learn("coment");
            }

            Assert.Empty(check(SCRIPT));
            // Learn writes the word into words.txt, so a new checker finds nothing.
            Assert.Contains("coment", File.ReadAllLines(Path.Combine(dictionaryFolder, "words.txt")));

            Assert.True(SpellChecker.Create(dictionaryFolder).If(out spellChecker));
            using (spellChecker)
            {
                // Forget matches regardless of case, as the two findings returning show.
                spellChecker.Forget("Coment");
            }

            Assert.Equal(2, check(SCRIPT).Length);
        }

        [Fact]
        public void SuggestPutsTheNearestWordFirst()
        {
            Assert.True(SpellChecker.Create(dictionaryFolder).If(out var spellChecker));
            using (spellChecker)
            {
                Assert.Equal(new[] { "comment", "cement", "content" }, spellChecker.Suggest("coment"));
                Assert.Empty(spellChecker.Suggest("xyzzy"));
            }
        }

        [Fact]
        public void WithoutADictionaryNothingIsChecked()
        {
            var emptyFolder = Fixture.NewFolder();
            // Creating a checker fails when words.txt is missing, yet the check then finds nothing
            // rather than failing.
            Assert.False(SpellChecker.Create(emptyFolder).If(out _, out var exception));
            Assert.Contains("words.txt", exception.Message);

            var found = Fixture.Checked(SCRIPT, Fixture.Configuration("checks = Spelling", emptyFolder)).NonConformances;
            Assert.Empty(found);
        }
    }
}
