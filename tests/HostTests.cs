using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SqlConformance.Library.SpellChecking;
using TSqlCop.Host;
using TSqlCop.Ssms;
using Xunit;

namespace Tests.Host
{
    /// <summary>
    /// Each test drives the real package through the stand-in IDE, as the host does, and checks
    /// what the IDE shows. The IDE is one for the whole run, as the add-in's state is static; each
    /// test works on its own copies of the samples and closes them. In the library's collection,
    /// because spelling instances are shared.
    /// </summary>
    [Collection("Library")]
    public class HostTests
    {
        const string ORDERS = "orders";
        const string BROKEN = "broken";
        /// <summary>
        /// Every access to this list takes its lock, including the callback's adds.
        /// </summary>
        static readonly List<string> shown = new List<string>();
        /// <summary>
        /// Static and lazy, so the IDE is built once, on first use by whichever test runs first,
        /// and every test instance shares it.
        /// </summary>
        static readonly Lazy<(Ide ide, Commands commands)> host = new Lazy<(Ide, Commands)>(() =>
        {
            var ide = new Ide(line =>
            {
                lock (shown)
                {
                    shown.Add(line);
                }
            });
            var commands = new Commands(ide);
            ide.Load();
            // Tests such as OpeningChecksTheScript expect findings as soon as a script opens, so
            // analysis must be on before any test runs.
            if (!ide.Package.Enabled)
            {
                commands.Execute("run Automatic conformance");
            }

            return (ide, commands);
        });

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own random folder for its
        /// copies.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// The list is cleared first, so the returned lines belong only to these commands, in the
        /// order they were reported.
        /// </summary>
        static string[] run(params string[] commands)
        {
            lock (shown)
            {
                shown.Clear();
            }

            foreach (var command in commands)
            {
                host.Value.commands.Execute(command);
            }

            lock (shown)
            {
                return shown.ToArray();
            }
        }

        /// <summary>
        /// Copies a sample under the test's name and opens it.
        /// </summary>
        string[] open(string sample, out string file, [CallerMemberName] string test = "")
        {
            // The name joins test and sample, e.g. OpeningChecksTheScript.orders.sql; File.Copy
            // throws if the target exists, so opening one sample twice in a test needs another
            // name, as the "Other" copy shows.
            file = Path.Combine(folder, $"{test}.{sample}.sql");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", sample + ".sql"), file);
            return run("open " + file);
        }

        /// <summary>
        /// Only entries with the file name between spaces are kept, so entries for other open
        /// documents in the shared IDE are left out.
        /// </summary>
        static string[] errors(string file) => run("errors").Where(e => e.Contains($" {Path.GetFileName(file)} ")).ToArray();

        /// <summary>
        /// Drops the first ten characters of each reported line, leaving text that the tests
        /// compare with the sample's lines.
        /// </summary>
        static string[] text() => run("text").Select(t => t.Substring(10)).ToArray();

        [Fact]
        public void LoadRegistersTheFiveCommands()
        {
            // Only Automatic conformance is checked, because the host turned it on.
            Assert.Equal(new[]
            {
                "menu: [ ] Check conformance", "menu: [ ] Repair document", "menu: [ ] Format document", "menu: [ ] Rename",
                "menu: [x] Automatic conformance"
            }, run("menu"));
        }

        [Fact]
        public void OpeningChecksTheScript()
        {
            // Opening alone triggers analysis: the first status says it is automatic and the last
            // summarises the findings.
            var opened = open(ORDERS, out var file);

            Assert.Equal("status: Automatic analysis is true", opened.First());
            Assert.StartsWith("status: 3 non-conformances; 'itemz' | Analysis: ", opened.Last());
            Assert.Equal(new[]
            {
                "marker 1: MARKER_OTHER_ERROR line 1 column 21 length 5: itemz misspelled",
                "marker 2: MARKER_CODESENSE_ERROR line 2 column 14 length 11: Name 'order_items' is not Pascal case",
                "marker 3: MARKER_CODESENSE_ERROR line 4 column 1 length 6: Keyword 'select' is not upper case"
            }, run("markers"));
            // Cutting at IndexOf(" line ") + 1 keeps everything from "line" on; the spelling entry
            // shows just the word, while its marker adds "misspelled".
            Assert.Equal(new[] { "line 1 column 21: itemz", "line 2 column 14: Name 'order_items' is not Pascal case", "line 4 column 1: Keyword 'select' is not upper case" },
                errors(file).Select(e => e.Substring(e.IndexOf(" line ") + 1)));
            run("close");
        }

        [Fact]
        public void CheckConformanceMarksFindingsOrTheSyntaxError()
        {
            open(ORDERS, out _);
            Assert.StartsWith("status: 3 non-conformances; 'itemz' | Analysis: ", run("run Check conformance").Last());
            run("close");
            open(BROKEN, out var file);

            // A syntax error replaces the findings with one zero-length marker at the error
            // position.
            Assert.StartsWith("status: Incorrect syntax near ';'.", run("run Check conformance").Last());
            Assert.Equal(new[] { "marker 1: MARKER_SYNTAXERROR line 2 column 28 length 0: Incorrect syntax near ';'." }, run("markers"));
            Assert.EndsWith(" line 2 column 28: Incorrect syntax near ';'.", Assert.Single(errors(file)));
            run("close");
        }

        [Fact]
        public void RepairUpperCasesKeywordsThenChecks()
        {
            open(ORDERS, out _);

            // Repair fixes only the keyword case finding, so two of three remain; index 3 is the
            // fourth line.
            Assert.StartsWith("status: 2 non-conformances; 'itemz'", run("run Repair document").Last());
            Assert.Equal("SELECT Id, Quantity FROM order_items WHERE Quantity > 1;", text()[3]);
            Assert.DoesNotContain(run("markers"), m => m.Contains("Keyword"));
            run("close");
            // A script with no findings gets just the one status line back from repair.
            var clean = Path.Combine(folder, "clean.sql");
            File.WriteAllText(clean, "SELECT Id FROM Orders;\n");
            run("open " + clean);

            Assert.Equal(new[] { "status: Nothing to repair" }, run("run Repair document"));
            run("close");
        }

        [Fact]
        public void FormatReplacesTheTextUnlessItHasASyntaxError()
        {
            open(ORDERS, out _);
            run("run Format document");

            // Only the first five formatted lines are compared.
            Assert.Equal(new[] { "-- Orders and their itemz", "CREATE TABLE order_items (", "    Id       INT NOT NULL,", "    Quantity INT NOT NULL", ");" }, text().Take(5));
            run("close");
            open(BROKEN, out var file);

            // Split('|')[0] drops whatever follows the first bar; the text must then equal the
            // unchanged file on disk, joined with "\n".
            Assert.Equal("status: Syntax error at line 2, column 28: Incorrect syntax near ';'.", run("run Format document").Last().Split('|')[0].Trim());
            Assert.Equal(File.ReadAllText(file), string.Join("\n", text()));
            run("close");
        }

        [Fact]
        public void RenameRewritesTheFlaggedNameEverywhere()
        {
            open(ORDERS, out _);

            Assert.Contains("dialog: typed []: Rename 'order_items' to: Enter a new name; OK disabled", run("caret 2 16", "dialog", "run Rename"));
            Assert.Contains("order_items", text()[1]);
            Assert.Contains("dialog: typed [OrderItems]: Rename 'order_items' to:; OK enabled", run("caret 2 16", "dialog OrderItems", "run Rename"));
            var renamed = text();
            Assert.Equal("CREATE TABLE OrderItems (Id INT NOT NULL, Quantity INT NOT NULL);", renamed[1]);
            // Rename touches only the name; the lower-case select on this line stays.
            Assert.Equal("select Id, Quantity FROM OrderItems WHERE Quantity > 1;", renamed[3]);
            Assert.StartsWith("status: Couldn't retrieve object data.", run("caret 1 5", "run Rename").Last());
            run("close");
        }

        [Fact]
        public void AutomaticConformanceIsSavedAndClearsOrRechecks()
        {
            open(ORDERS, out var file);

            // Turning analysis off must persist the setting, clear the markers, report nothing on
            // edits and empty the file's error entries.
            Assert.Equal(new[] { "status: Automatic analysis disabled" }, run("run Automatic conformance"));
            Assert.Equal("menu: [ ] Automatic conformance", run("menu").Last());
            Assert.False(savedEnabled());
            Assert.Empty(run("markers"));
            Assert.Empty(run("type 4 55 0"));
            Assert.Empty(errors(file));
            // Turning it back on rechecks the open script and leaves the setting on for later
            // tests.
            Assert.StartsWith("status: 3 non-conformances; 'itemz'", run("run Automatic conformance").Last());
            Assert.True(savedEnabled());
            Assert.Equal(3, run("markers").Length);
            run("close");
        }

        /// <summary>
        /// The add-in's setting as a restarted IDE reads it: a new instance of its settings, which
        /// loads them from the user's settings file.
        /// </summary>
        static bool savedEnabled() =>
            (bool)((ApplicationSettingsBase)Activator.CreateInstance(typeof(SqlPackage).Assembly.GetType("TSqlCop.Ssms.Settings"), true))["Enabled"];

        [Fact]
        public void EditsRecheckTheStatementOrTheScript()
        {
            open(ORDERS, out _);

            Assert.StartsWith("status: Updated statement at line 4 | ", run("type 4 55 0").Last());
            Assert.StartsWith("status: 3 non-conformances; 'itemz'", run(@"type 4 1 \n").Last());
            Assert.EndsWith("line 5 column 1 length 6: Keyword 'select' is not upper case", run("markers").Last());
            run("close");
        }

        [Fact]
        public void SaveSaveAsActivateAndClose()
        {
            open(ORDERS, out var file);
            var newFile = Path.Combine(folder, "saved as.sql");

            // The inserted comment becomes the fourth line of the saved file.
            Assert.StartsWith("status: 3 non-conformances", run("type 4 1 -- checked\\n", "save").Last());
            Assert.StartsWith("-- checked", File.ReadAllLines(file)[3]);
            // After Save As the findings follow the new file: the old name has no error entries
            // and the new one has three.
            var savedAs = run("saveas " + newFile);
            Assert.StartsWith("status: 3 non-conformances", savedAs.Last());
            Assert.Equal(3, run("markers").Length);
            Assert.StartsWith("status: Updated statement at line 5 | ", run("type 5 55 0").Last());
            Assert.Empty(errors(file));
            Assert.Equal(3, errors(newFile).Length);
            Assert.Equal(new[] { savedAs.Last() }, run("activate"));
            run("close");
            // Closing removes the document's entries from the error list.
            Assert.Empty(errors(newFile));
        }

        [Fact]
        public void SpellingMarkersLearnForgetAndReplace()
        {
            open(ORDERS, out var file);
            // A second copy of the same sample, named after "Other" so the copy does not collide.
            open(ORDERS, out var other, "Other");
            try
            {
                // "marker 1 0" runs the first menu item of marker 1, Learn; the summary then leads
                // with the naming finding.
                var learned = run("activate " + file, "marker 1 0");
                Assert.Contains("marker 1 run 0: Learn \"itemz\"", learned);
                Assert.StartsWith("status: 2 non-conformances; 'Name", learned.Last());
                Assert.DoesNotContain(errors(file), e => e.Contains("itemz"));
                Assert.DoesNotContain(run("run Check conformance", "markers"), m => m.Contains("itemz"));
                run("close");
                // After the close the remaining copy is active; Forget brings its spelling marker
                // back on the next check.
                Assert.Contains("marker 1 run 1: Forget \"itemz\"", run("marker 1 1"));
                Assert.Contains("marker 1: MARKER_OTHER_ERROR line 1 column 21 length 5: itemz misspelled", run("run Check conformance", "markers"));

                run("type 1 26  itemz");
                var menu = run("marker 1");
                Assert.Equal(new[] { "marker 1 menu 0: Learn \"itemz\"", "marker 1 menu 1: Forget \"itemz\"", "marker 1 menu 2: item" }, menu.Take(3));
                Assert.Contains("marker 1 menu 3: items", menu);
                // Choosing suggestion 3, "items", replaces both instances, as the next line
                // checks.
                run("marker 1 3");
                Assert.Equal("-- Orders and their items items", text()[0]);
                run("close");
            }
            finally
            {
                // The learned word is kept in the dictionary under Extensions/TSqlCop, so it is
                // forgotten here even if an assertion failed, leaving later runs unaffected.
                SpellChecker.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Extensions", "TSqlCop")).If(out var spellChecker);
                spellChecker.Forget("itemz");
                spellChecker.Dispose();
            }
        }

        [Fact]
        public void NavigateMovesTheCaretAndShowsTheMessage()
        {
            open(ORDERS, out var file);
            // navigate takes a 1-based index into the error list, hence + 1; no match gives -1 + 1
            // = 0.
            var select = Array.FindIndex(run("errors"), e => e.Contains(Path.GetFileName(file)) && e.Contains("Keyword")) + 1;

            Assert.Equal(new[] { "status: Keyword 'select' is not upper case", $"caret: {Path.GetFileName(file)} line 4 column 1" }, run($"navigate {select}"));
            run("close");
            open(BROKEN, out var broken);
            var syntax = Array.FindIndex(run("errors"), e => e.Contains(Path.GetFileName(broken))) + 1;

            Assert.Equal(new[] { "status: Incorrect syntax near ';'.", $"caret: {Path.GetFileName(broken)} line 2 column 28" }, run($"navigate {syntax}"));
            run("close");
        }

        /// <summary>
        /// Empty text is NoData, a leading digit makes the name Invalid, and a regular identifier
        /// is Valid.
        /// </summary>
        [Theory]
        [InlineData("", RenameStatus.NoData)]
        [InlineData("1Orders", RenameStatus.Invalid)]
        [InlineData("OrderItems", RenameStatus.Valid)]
        public void RenameDialogAcceptsOnlyARegularIdentifier(string name, RenameStatus status) => Assert.Equal(status, RenameForm.Status(name));
    }
}
