// Part of the stand-in IDE: what a user does in it, one command a line. Each command runs on the UI
// thread; then the host waits until the work it started has finished. What the IDE shows is
// printed through Ide.Show.
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

namespace TSqlCop.Host
{
    public class Commands
    {
        private const string USAGE = "open <file> | menu | run <command text> | caret <line> <column> | type <line> <column> <text> | " +
            "save | saveas <file> | activate [file] | close | text | markers | marker <n> [item] | errors | navigate <n> | " +
            "dialog <new name> | quit";

        private static readonly XNamespace vsct = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
        private readonly Ide ide;
        private string dialogAnswer;

        public Commands(Ide ide)
        {
            this.ide = ide;
        }

        public TimeSpan Quiet { get; } = TimeSpan.FromMilliseconds(400);

        public TimeSpan Timeout { get; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Runs one command and waits for the work it started.
        /// </summary>
        public void Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var name = parts[0];
            var rest = parts.Length > 1 ? parts[1] : "";
            if (name == "dialog")
            {
                // Kept for the next dialog, which gets it typed into its text box.
                dialogAnswer = rest;
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                ide.UiThread.Post(_ =>
                {
                    try
                    {
                        run(name, rest);
                    }
                    catch (Exception exception)
                    {
                        ide.Show("error: " + exception.Message);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                // Posted, not sent, so that a dialog the command opens can be answered from here.
                while (!done.Wait(50))
                {
                    answerDialog();
                }
            }

            if (!ide.WaitUntilIdle(Quiet, Timeout))
            {
                ide.Show("error: still busy after " + Timeout.TotalSeconds + " s");
            }
        }

        private void run(string name, string rest)
        {
            var args = rest.Split(new[] { ' ' }, 3);
            switch (name)
            {
                case "open":
                    ide.Open(rest);
                    break;
                case "menu":
                    foreach (var (text, command) in menuCommands())
                    {
                        ide.Show($"menu: [{(command?.Checked == true ? "x" : " ")}] {text}{(command == null ? " (not registered)" : "")}");
                    }

                    break;
                case "run":
                    var found = menuCommands().FirstOrDefault(c => string.Equals(c.text, rest, StringComparison.OrdinalIgnoreCase));
                    if (found.command == null)
                    {
                        throw new ArgumentException($"No menu command '{rest}'");
                    }

                    found.command.Invoke();
                    break;
                case "caret":
                    active.MoveTo(int.Parse(args[0]), int.Parse(args[1]), false);
                    showCaret();
                    break;
                case "type":
                    var document = active;
                    var offset = document.Buffer.OffsetOf(int.Parse(args[0]) - 1, int.Parse(args[1]) - 1);
                    var typed = args.Length > 2 ? args[2].Replace(@"\n", "\n") : "";
                    document.Buffer.Replace(offset, 0, typed);
                    var (line, index) = document.Buffer.PositionOf(offset + typed.Length);
                    document.MoveTo(line + 1, index + 1, false);
                    break;
                case "save":
                    ide.Save(active);
                    break;
                case "saveas":
                    ide.Save(active, rest);
                    break;
                case "activate":
                    ide.Activate(rest == "" ? active : ide.Documents.First(d => d.FullName == Path.GetFullPath(rest)));
                    break;
                case "close":
                    ide.Close(active);
                    break;
                case "text":
                    var lines = active.Buffer.Text.Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        ide.Show($"text {i + 1,3}| {lines[i]}");
                    }

                    break;
                case "markers":
                    var markers = active.Buffer.Markers;
                    for (var i = 0; i < markers.Length; i++)
                    {
                        ide.Show($"marker {i + 1}: {describe(markers[i])}");
                    }

                    break;
                case "marker":
                    marker(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : -1);
                    break;
                case "errors":
                    var tasks = errorTasks();
                    for (var i = 0; i < tasks.Length; i++)
                    {
                        ide.Show($"error {i + 1}: {Path.GetFileName(tasks[i].Document)} line {tasks[i].Line + 1} column {tasks[i].Column + 1}: {tasks[i].Text}");
                    }

                    break;
                case "navigate":
                    errorTasks()[int.Parse(rest) - 1].NavigateTo();
                    showCaret();
                    break;
                case "quit":
                    ide.Package.QueryClose(out int _);
                    break;
                default:
                    throw new ArgumentException("Commands: " + USAGE);
            }
        }

        private EditorDocument active => ide.ActiveDocument ?? throw new InvalidOperationException("No document is open");

        private void showCaret() => ide.Show($"caret: {Path.GetFileName(active.FullName)} line {active.CurrentLine} column {active.CurrentColumn}");

        private static Microsoft.VisualStudio.Shell.Task[] errorTasks() =>
            ErrorListProvider.All.SelectMany(p => p.Tasks.ToArray()).ToArray();

        /// <summary>
        /// The buttons of the add-in's command table, each with its command in the package's menu
        /// command service.
        /// </summary>
        private (string text, MenuCommand command)[] menuCommands()
        {
            var table = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Menus.vsct"));
            var symbols = table.Descendants(vsct + "GuidSymbol").ToDictionary(
                g => (string)g.Attribute("name"),
                g => (guid: new Guid((string)g.Attribute("value")),
                    ids: g.Elements(vsct + "IDSymbol").ToDictionary(i => (string)i.Attribute("name"), i => Convert.ToInt32((string)i.Attribute("value"), 16))));
            var service = (IMenuCommandService)((IServiceProvider)ide.Package).GetService(typeof(IMenuCommandService));

            return table.Descendants(vsct + "Button").Select(button =>
            {
                var (guid, ids) = symbols[(string)button.Attribute("guid")];
                var id = new CommandID(guid, ids[(string)button.Attribute("id")]);
                return ((string)button.Descendants(vsct + "ButtonText").First(), service.FindCommand(id));
            }).ToArray();
        }

        private string describe(LineMarker marker)
        {
            var (line, index) = marker.Buffer.PositionOf(marker.Start);
            var tip = new string[1];
            marker.Client?.GetTipText(ComProxy.For<IVsTextMarker>(marker), tip);
            return $"{(MARKERTYPE)marker.Type} line {line + 1} column {index + 1} length {marker.End - marker.Start}: {tip[0]}";
        }

        /// <summary>
        /// Shows the marker's context menu, as a right-click on it does, or runs one of its items.
        /// </summary>
        private void marker(int number, int item)
        {
            var marker = active.Buffer.Markers[number - 1];
            var native = ComProxy.For<IVsTextMarker>(marker);
            // A query without a text array comes first, as the add-in expects.
            marker.Client.GetMarkerCommandInfo(native, 0, null, null);
            for (var i = 0; ; i++)
            {
                var text = new string[1];
                marker.Client.GetMarkerCommandInfo(native, i, text, new uint[1]);
                if (text[0] == null)
                {
                    break;
                }

                if (item < 0 || item == i)
                {
                    ide.Show($"marker {number} {(item < 0 ? "menu" : "run")} {i}: {text[0]}");
                }
            }

            if (item >= 0)
            {
                marker.Client.ExecMarkerCommand(native, item);
            }
        }

        /// <summary>
        /// Types the answer kept by the dialog command into an open dialog, then clicks OK, or
        /// Cancel when OK is disabled. Without an answer the dialog waits for the user.
        /// </summary>
        private void answerDialog()
        {
            var form = dialogAnswer == null ? null : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
            if (form == null)
            {
                return;
            }

            var answer = dialogAnswer;
            dialogAnswer = null;
            form.Invoke((Action)(() =>
            {
                var textBox = form.Controls.OfType<TextBox>().First();
                var ok = (Button)form.AcceptButton;
                string labels() => string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text).Where(t => t != ""));

                ide.Show($"dialog: {form.Text}: {labels()} [{textBox.Text}]");
                textBox.Text = answer;
                ide.Show($"dialog: typed [{answer}]: {labels()}; OK {(ok.Enabled ? "enabled" : "disabled")}");
                ((Button)(ok.Enabled ? ok : form.CancelButton)).PerformClick();
            }));
        }
    }
}
