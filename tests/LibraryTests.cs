/*
 * These are library tests and their helpers. TestLocationProvider supplies the folders that
 * configuration lookup falls back on and the dictionary folder. TextTarget lets repairs and
 * renames edit a plain string. Fixture writes a configuration file to a fresh temporary folder and
 * loads it with Nearest; Checked creates a container and runs the full check, failing the test
 * with the exception's message if either step fails. The tests cover findings and their segments,
 * configuration lookup, statement rechecks, repair, rename, the slicer and formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Computers;
using Core.Exceptions;
using Core.Monads;
using SqlConformance.Library;
using SqlConformance.Library.Names;
using SqlConformance.Library.Repairs;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using Xunit;
using static Core.Monads.MonadFunctions;

namespace Tests.Library
{
    /// <summary>
    /// A location provider with the given default folders and dictionary folder.
    /// </summary>
    public class TestLocationProvider : ILocationProvider
    {
        public TestLocationProvider(string dictionaryFolder, params string[] defaultFolders)
        {
            DictionaryFolder = dictionaryFolder;
            // Each folder string is converted to a FolderName, in the order given.
            DefaultConfigurationFolders = defaultFolders.Select(f => (FolderName) f).ToArray();
        }

        public IEnumerable<FolderName> DefaultConfigurationFolders { get; }

        public string DictionaryFolder { get; }
    }

    /// <summary>
    /// A repair target over a plain text.
    /// </summary>
    public class TextTarget : IRepairTarget
    {
        /// <summary>
        /// Reset snapshots Text into currentText and clears the slicer; GetText and SetText then
        /// work on positions in that snapshot. Update applies every queued replacement at once, so
        /// edits don't shift each other's indexes. Call Reset before edits and Update after.
        /// </summary>
        readonly ActiveSlicer slicer = new ActiveSlicer();
        string currentText;

        public TextTarget(string text) => Text = text;

        public string Text { get; private set; }

        public void Reset()
        {
            slicer.Reset();
            currentText = Text;
        }

        public string GetText(Segment segment) => ActiveSlicer.GetText(currentText, segment.Index, segment.Length);

        public void SetText(Segment segment, string text) => slicer.SetText(currentText, text, segment);

        public void Update() => Text = slicer.ToString(currentText);

        /// <summary>
        /// Completes at once: the update is synchronous.
        /// </summary>
        public Task<ICompletion<Unit>> UpdateAsync(CancellationToken token)
        {
            Update();
            return Task.FromResult(Unit.Completed(token));
        }
    }

    public static class Fixture
    {
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new folder
            // under SqlConformanceTests in the temp path.
            var folder = Path.Combine(Path.GetTempPath(), "SqlConformanceTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The configuration of the text written to a new folder, with the dictionary folder given.
        /// </summary>
        public static SqlConformanceConfiguration Configuration(string text, string dictionaryFolder = "")
        {
            var folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "SqlConformance.config"), text);
            // On failure the assertion's message is the exception's message, so a bad
            // configuration text shows why.
            Assert.True(SqlConformanceConfiguration.Nearest((FolderName) folder,
                new TestLocationProvider(dictionaryFolder)).If(out var configuration, out var exception), exception?.Message);
            return configuration;
        }

        public static SqlContainer Checked(string text, IProvideSqlConformanceConfiguration configuration)
        {
            Assert.True(SqlContainer.Create(text, configuration, false).If(out var sqlContainer));
            Assert.True(sqlContainer.CheckConformance().If(out _, out var exception), exception?.Message);
            return sqlContainer;
        }
    }

    [Collection("Library")]
    public class LibraryTests
    {
        const string SCRIPT = "select Id from Orders;\nCREATE TABLE order_items (Id INT);\nSELECT Id FROM [order_items];";

        [Fact]
        public void SyntaxErrorFailsTheCheckButNotCreate()
        {
            Assert.True(SqlContainer.Create("SELECT 1;\nSELECT FROM;", new SqlConformanceConfiguration(), false)
                .If(out var sqlContainer));
            // Create does not check, so even a script with a syntax error starts with no findings.
            Assert.Equal(0, sqlContainer.NonConformances.NonConformancesCount);

            Assert.False(sqlContainer.CheckConformance().If(out _, out var exception));
            var fullStackException = Assert.IsType<FullStackException>(exception);
            var syntaxException = Assert.Single(fullStackException.InnerExceptionAs<MultiExceptions>()
                .Exceptions<SqlSyntaxException>());
            // Column 8 of "SELECT FROM;" is where FROM starts, since nothing is selected.
            Assert.Equal((2, 8), (syntaxException.Line, syntaxException.Column));
            Assert.Contains("FROM", syntaxException.Message);
        }

        [Fact]
        public void ChecksFindWhatTheyShould()
        {
            var nonConformances = Fixture.Checked(SCRIPT, new SqlConformanceConfiguration()).NonConformances.ToList();

            Assert.Equal(new[] { "Keyword 'select' is not upper case", "Keyword 'from' is not upper case",
                "Name 'order_items' is not Pascal case" }, nonConformances.Select(nc => nc.Message));
            // Segments read as index, length, line, column, end line, end column: "select Id " is
            // 10 characters, so "from" starts at index 10, column 11, and ends before column 15.
            Assert.Equal(new Segment(10, 4, 1, 11, 1, 15), nonConformances[1].Segment);

            var naming = nonConformances[2];
            Assert.Equal(ConfigurationType.Naming, naming.Type);
            Assert.Equal(new Segment(36, 11, 2, 14, 2, 25), naming.Segment);
            Assert.True(naming.ObjectName.If(out var objectName));
            Assert.Equal(new[] { 2, 3 }, objectName.Segments.Select(s => s.Line));

            // A script split by GO with upper-case keywords and Pascal-case names has no findings.
            var conforming = Fixture.Checked("SELECT Id FROM Orders;\nGO\nCREATE VIEW OrderItems AS SELECT 1 AS A;",
                new SqlConformanceConfiguration()).NonConformances;
            Assert.Equal(0, conforming.NonConformancesCount);
            Assert.Equal("No non-conformances", conforming.FirstNonConformanceMessage);
        }

        [Fact]
        public void ChecksAndCheckLimitFollowTheConfiguration()
        {
            // checkLimit = 1 keeps only the first finding in script order.
            var limited = Fixture.Checked(SCRIPT, Fixture.Configuration("checkLimit = 1")).NonConformances;
            Assert.Equal("Keyword 'select' is not upper case", Assert.Single(limited).Message);

            // The comment line and blank line are ignored; only the naming check runs.
            var namingOnly = Fixture.Checked(SCRIPT, Fixture.Configuration("# names\n\nchecks = Naming")).NonConformances;
            Assert.Equal(ConfigurationType.Naming, Assert.Single(namingOnly).Type);
        }

        [Fact]
        public void TheNearestConfigurationWins()
        {
            // Layout: root has limit 1, root/a limit 2, the default folder limit 3; lookup starts
            // in root/a/b, which has no file yet.
            var root = Fixture.NewFolder();
            var defaults = Fixture.NewFolder();
            var inner = Path.Combine(root, "a", "b");
            Directory.CreateDirectory(inner);
            File.WriteAllText(Path.Combine(root, "SqlConformance.config"), "checkLimit = 1");
            File.WriteAllText(Path.Combine(root, "a", "SqlConformance.config"), "checkLimit = 2");
            File.WriteAllText(Path.Combine(defaults, "SqlConformance.config"), "checkLimit = 3");
            var provider = new TestLocationProvider("dictionary", defaults);

            Assert.True(SqlConformanceConfiguration.Nearest((FolderName) inner, provider).If(out var nearest));
            // The search walks up from root/a/b and stops at root/a; the dictionary folder comes
            // from the provider, not the file.
            Assert.Equal((2, "dictionary"), (nearest.CheckLimit, nearest.DictionaryFolder));
            Assert.Equal(Path.Combine(root, "a", "SqlConformance.config"), nearest.ConfigurationFile.FullPath);
            Assert.False(nearest.FormattingOptionsFile.If(out _));

            // With no file on the way up, the default folder's file is used.
            Assert.True(SqlConformanceConfiguration.Nearest((FolderName) Fixture.NewFolder(), provider).If(out var fallback));
            Assert.Equal(3, fallback.CheckLimit);

            var shipped = new TestLocationProvider("", CommonFunctions.defaultFolderNames().Last().FullPath);
            Assert.True(SqlConformanceConfiguration.Nearest((FolderName) Fixture.NewFolder(), shipped).If(out var defaultConfiguration));
            Assert.Equal(3, defaultConfiguration.Checks.Count());
            Assert.Equal(0, defaultConfiguration.CheckLimit);

            // No file and no default folders fail with a message naming the file looked for.
            Assert.False(SqlConformanceConfiguration.Nearest((FolderName) Fixture.NewFolder(), new TestLocationProvider(""))
                .If(out _, out var exception));
            Assert.Contains("SqlConformance.config", exception.Message);

            // An unknown check name makes the nearest file fail to load rather than being skipped.
            File.WriteAllText(Path.Combine(inner, "SqlConformance.config"), "checks = Naming, Grammar");
            Assert.False(SqlConformanceConfiguration.Nearest((FolderName) inner, provider).If(out _, out exception));
            Assert.Contains("Grammar", exception.Message);
        }

        [Fact]
        public async Task AStatementRecheckHoldsOnlyThatStatement()
        {
            var configuration = new SqlConformanceConfiguration();
            var full = Fixture.Checked("select 1;\nselect 2;\nselect 3;", configuration);
            Assert.True(full.CheckConformance().If(out var statements));
            Assert.True(statements.StatementBySegment(new Segment(0, 0, 2, 3, 2, 4)).If(out var statement));

            var text = "select 1;\nSELECT 2 from T;\nselect 3;";
            var created = await AsyncSqlContainer.CreateAsync(text, configuration, statement.Segment.Some(),
                CancellationToken.None, false);
            Assert.True(created.If(out var sqlContainer, out _));
            Assert.True((await sqlContainer.CheckStatementConformanceAsync(statement.Segment, CancellationToken.None))
                .If(out var rechecked, out _));
            // "SELECT 2 from T;" is 16 characters from column 1.
            Assert.Equal((2, 1, 16), (rechecked.Segment.Line, rechecked.Segment.Column, rechecked.Segment.Length));
            var found = Assert.Single(sqlContainer.NonConformances);
            // "select 1;\n" is 10 characters and "SELECT 2 " 9, so "from" sits at index 19, column
            // 10.
            Assert.Equal(new Segment(19, 4, 2, 10, 2, 14), found.Segment);

            full.NonConformances.RemoveContained(statement.Segment);
            sqlContainer.NonConformances.Merge(full.NonConformances);
            Assert.Equal(new[] { 0, 19, 27 }, sqlContainer.NonConformances.Select(nc => nc.Segment.Index));
        }

        [Fact]
        public async Task RepairUpperCasesTheKeywords()
        {
            var target = new TextTarget("select a from T; -- select\nCREATE TABLE T (a int);");
            var sqlContainer = Fixture.Checked(target.Text, Fixture.Configuration("checks = KeywordCase"));

            var processed = await Repair.ProcessAsync(sqlContainer, target, CancellationToken.None);

            Assert.True(processed.If(out _, out _));
            // Keywords inside the comment and the type name int are left as they are.
            Assert.Equal("SELECT a FROM T; -- select\nCREATE TABLE T (a int);", target.Text);
        }

        [Fact]
        public void RenameReplacesEveryOccurrence()
        {
            var target = new TextTarget(SCRIPT);
            var nonConformances = Fixture.Checked(SCRIPT, new SqlConformanceConfiguration()).NonConformances;
            Assert.False(nonConformances.FindObjectNameFromSegment(new Segment(0, 0, 1, 3, 1, 3)).If(out _));
            Assert.True(nonConformances.FindObjectNameFromSegment(new Segment(0, 0, 3, 20, 3, 20)).If(out var objectName));

            var renamed = new RenamedObjectName(objectName, "OrderItems");
            // The findings are updated first, then the target text is edited at every occurrence.
            nonConformances.ReplaceObjectName(objectName, renamed);
            renamed.Replace(target);

            Assert.Equal(SCRIPT.Replace("order_items", "OrderItems"), target.Text);
            Assert.True(nonConformances.Last().ObjectName.If(out var replaced));
            // The name is now 10 characters long, down from 11.
            Assert.Equal(new Segment(36, 10, 2, 14, 2, 24), nonConformances.Last().Segment);
            Assert.Equal("OrderItems", replaced.Name);
        }

        [Fact]
        public void ActiveSlicerAppliesSeveralReplacementsOnOneLine()
        {
            var slicer = new ActiveSlicer();
            const string text = "ab cd ef\ngh";
            // Replacements are given out of order against the same original text and applied by
            // position: "ab cd ef\ngh" becomes "Y XXX ef\nZ".
            slicer.SetText(text, "XXX", new Segment(3, 2, 1, 4, 1, 6));
            slicer.SetText(text, "Y", new Segment(0, 2, 1, 1, 1, 3));
            slicer.SetText(text, "Z", new Segment(9, 2, 2, 1, 2, 3));
            Assert.Equal("Y XXX ef\nZ", slicer.ToString(text));

            slicer.Reset();
            slicer.SetAsOriginalText("ef", "E", new Segment(6, 2, 1, 7, 1, 9));
            slicer.SetAsOriginalText("ab", "ABCD", new Segment(0, 2, 1, 1, 1, 3));
            var columns = new List<(int, int)>();
            foreach (var (_, _, segment) in slicer.ReplacementsByLineThenColumn())
            {
                // Advance during iteration shifts later segments by earlier growth: "ef" comes
                // back at column 9 and index 8, not 7 and 6.
                slicer.Advance = true;
                columns.Add((segment.Column, segment.Index));
            }

            Assert.Equal(new[] { (1, 0), (9, 8) }, columns);

            var queue = new DeferredTextQueue();
            queue.Enqueue(new Segment(0, 1, 1, 1, 1, 2), "first");
            queue.Enqueue(new Segment(1, 1, 1, 2, 1, 3), "second");
            // The queue gives segments back in the order they were enqueued, with the text as
            // Item2.
            Assert.True(queue.Next().If(out var next));
            Assert.Equal("first", next.Item2);
        }

        [Fact]
        public void FormattedByCountFormats()
        {
            var folder = Fixture.NewFolder();
            File.WriteAllText(Path.Combine(folder, "SqlConformance.config"), "formattingOptions = format.txt");
            File.WriteAllText(Path.Combine(folder, "format.txt"), "KeywordCasing = Lowercase\nIndentationSize = 2");
            Assert.True(SqlConformanceConfiguration.Nearest((FolderName) folder, new TestLocationProvider(""))
                .If(out var configuration));

            // Without formatting options the comment is kept and selected columns and FROM are
            // aligned.
            Assert.True(SqlContainer.FormattedByCount("-- kept\nSELECT a,b FROM t", new SqlConformanceConfiguration(), 3)
                .If(out var formatted));
            // Carriage returns are removed so the comparison doesn't depend on line endings.
            Assert.StartsWith("-- kept\nSELECT a,\n       b\nFROM   t", formatted.SqlSource.Replace("\r", ""));

            // The options file named in the configuration turns keywords lower case.
            Assert.True(SqlContainer.FormattedByCount("SELECT a FROM t", configuration, 3).If(out formatted));
            Assert.StartsWith("select a\nfrom   t", formatted.SqlSource.Replace("\r", ""));

            // Formatting a script with a syntax error fails with MultiExceptions as the inner
            // exception.
            Assert.False(SqlContainer.FormattedByCount("SELECT FROM", configuration, 3).If(out _, out var exception));
            Assert.IsType<MultiExceptions>(exception.InnerException);
        }
    }
}
