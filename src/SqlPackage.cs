/*
 * Visual Studio package that wires the SQL document tracker to the IDE status bar and registers
 * the extension's menu commands. Initialize creates the SqlDocuments tracker, routes each of its
 * events to displayText, and registers five command types through the shared command registrar.
 * displayText writes either the bare message or a " | " list that includes timing and limit
 * details from the active document, and that list is also stored back on the document. When
 * running inside SSMS, the package writes a SkipLoading registry value two seconds after
 * initializing and again when the IDE queries close.
 */
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using Core.Strings;
using System.ComponentModel.Design;
using Core.Monads;
using System;
using System.Threading.Tasks;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using System.Threading;
using static System.IO.Path;
using Core.Dates;
using Task = System.Threading.Tasks.Task;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Class containing the registration logic and definitions of our distribution package.
    /// </summary>
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#1110", "#1112", "1.0", IconResourceID = 1400)]
    [Guid(SqlPackage.PACKAGE_GUID_STRING)]
    public sealed class SqlPackage 
        : Package, IProvidesOleMenuCommandService
    {
        #region Constants

        public const string PACKAGE_GUID_STRING = "B94020EE-B348-4105-A362-A2ED89388CC8";

        #endregion

        #region Fields

        /// <summary>
        /// Holds the document tracker only when creation in Initialize succeeds; displayText checks
        /// it before reading the active document.
        /// </summary>
        IMaybe<SqlDocuments> anySqlDocuments;
        IVsStatusbar statusBar;
        CommandRegistrar<SqlPackage> commandRegistrar;

        #endregion

        #region Properties Methods

        public static IVsStatusbar StatusBar()
        {
            // The status bar service is looked up from the global provider on each call rather
            // than cached.
            return (IVsStatusbar)ServiceProvider.GlobalProvider.GetService(typeof(SVsStatusbar));
        }

        public static void Animation(bool enabled, Constants constant)
        {
            // IVsStatusbar.Animation takes its icon by reference as an object, so the constant is
            // boxed as a short first.
            object val = (short)constant;
            StatusBar().Animation(enabled ? 1 : 0, ref val);
        }

        public static void GeneralAnimation(bool enabled) => Animation(enabled, Constants.SBAI_General);

        public static void FindAnimation(bool enabled) => Animation(enabled, Constants.SBAI_Find);

        public static void BuildAnimation(bool enabled) => Animation(enabled, Constants.SBAI_Build);

        #endregion

        #region Events

        public event EventHandler<EnabledArgs> EnabledChanged;

        #endregion

        #region Constructors
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlPackage"/> class. Inside this method 
        /// you can place any initialization code that does not require any Visual Studio 
        /// service because at this point the package object is created but not sited yet inside 
        /// Visual Studio environment. The place to do all the other initialization is the 
        /// Initialize method.
        /// </summary>
        public SqlPackage()
        {
            anySqlDocuments = MonadFunctions.none<SqlDocuments>();
            statusBar = StatusBar();
            // The registrar is built here so that Initialize can register every command against
            // this package through it.
            commandRegistrar = new CommandRegistrar<SqlPackage>(this, "30916D63-F09F-4D9D-BB8B-1981B56531E6".ToGuid(), 16);
        }
        #endregion

        #region Properties

        public IMaybe<SqlDocuments> AnySqlDocuments => anySqlDocuments;

        public bool Enabled
        {
            get
            {
                // Enabled is persisted in user settings; setting it saves at once and raises
                // EnabledChanged with the value read back from the settings.
                return Settings.Default.Enabled;
            }
            set
            {
                Settings.Default.Enabled = value;
                Settings.Default.Save();
                EnabledChanged?.Invoke(this, new EnabledArgs(Settings.Default.Enabled));
            }
        }

        #endregion

        #region Methods
        
        protected override void Initialize()
        {
            base.Initialize();
            // Add our command handlers for menu (commands must exist in the command table file)
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Initialize));

            // Create reports success or an exception; on failure the tracker stays empty and an
            // error is shown, but the commands below are still registered.
            if (SqlDocuments.Create(this)
                .If(out SqlDocuments sqlDocuments, out Exception exception))
            {
                sqlDocuments.ExceptionRaised += (sender, args) => displayText(args.Exception.Message);
                sqlDocuments.Analyzed += (sender, args) => displayAnalysisData(args.AnalysisData);
                sqlDocuments.Repaired += (sender, args) => displayText("Repaired");
                sqlDocuments.StatusBarText += (sender, args) => displayText(args.Text);
                // Activation and plain messages pass messageOnly, so they are shown without the
                // timing details added for other text.
                sqlDocuments.Activated += (sender, args) => displayText(args.SqlDocument.MessageText, true);
                sqlDocuments.Message += (sender, args) => displayText(args.Message, true);

                anySqlDocuments = sqlDocuments.Some();
            }
            else
            {
                anySqlDocuments = MonadFunctions.none<SqlDocuments>();
                Common.ShowErrorMessage(exception.Message);
            }

            commandRegistrar.Register<CheckConformanceCommand>();
            commandRegistrar.Register<RepairDocumentCommand>();
            commandRegistrar.Register<FormatDocumentCommand>();
            commandRegistrar.Register<RenameCommand>();
            commandRegistrar.Register<AutomaticConformanceCommand>();

            if (IdeProperties.IsSsms)
            {
                // The timer fires on a background thread and stops itself before writing, so the
                // registry value is written once per initialization.
                System.Timers.Timer timer = new System.Timers.Timer(2000);
                timer.Elapsed += (sender, args) =>
                {
                    timer.Stop();

                    setSkipLoadingKey();
                };
                timer.Start();
            }
        }

        protected override int QueryClose(out bool canClose)
        {
            if (IdeProperties.IsSsms)
            {
                // The SkipLoading value is also written at close in SSMS, in case the IDE closes
                // before the timer fires.
                setSkipLoadingKey();
            }

            return base.QueryClose(out canClose);
        }

        private void setSkipLoadingKey()
        {
            // Creates or opens the per-user key named after this package's GUID and sets
            // SkipLoading to 1.
            using (var newKey = UserRegistryRoot.CreateSubKey(@"Packages\{" + PACKAGE_GUID_STRING + "}"))
            {
                newKey.SetValue("SkipLoading", 1);
            }
        }

        private void displayAnalysisData(AnalysisData analysisData)
        {
            var analyzeMessage = analysisData.FirstNonConformanceMessage;

            // With 3 non-conformances and first message x the text becomes "3 non-conformances;
            // 'x'"; with 0 the first message is shown unchanged.
            switch (analysisData.NonConformancesCount)
            {
                case 0:
                    break;
                case 1:
                    analyzeMessage = $"1 non-conformance; '{ analyzeMessage }'";
                    break;
                default:
                    analyzeMessage = $"{ analysisData.NonConformancesCount} non-conformances; '{ analyzeMessage }'";
                    break;
            }

            displayText(analyzeMessage);
        }

        private async Task displayAnalysisDataAsync(AnalysisData analysisData, CancellationToken token)
        {
            var analyzeMessage = analysisData.FirstNonConformanceMessage;

            switch (analysisData.NonConformancesCount)
            {
                case 1:
                    analyzeMessage = $"1 non-conformance; '{analyzeMessage}'";
                    break;
                case 0:
                    break;
                default:
                    analyzeMessage = $"{analysisData.NonConformancesCount} non-conformances; '{analyzeMessage}'";
                    break;
            }

            // Calls displayText with its default messageOnly of false, so the timing details are
            // added.
            await displayTextAsync(analyzeMessage, token);
        }

        private void displayText(string message, bool messageOnly = false)
        {
            // Unfreeze the status bar if it is frozen
            statusBar.IsFrozen(out int frozen);

            // Output is unfrozen before writing, since a frozen status bar would not show the new
            // text.
            if (frozen != 0)
            {
                statusBar.FreezeOutput(0);
            }

            if (messageOnly)
            {
                statusBar.SetColorText(message, 0, 0);
            }
            else
            {
                // Add in the analysis and repair elapsed time
                // We need it at the bottom of the screen all the time
                var listString = new ListString(message, " | ");
                if (anySqlDocuments.If(out SqlDocuments sqlDocuments))
                {
                    if (sqlDocuments.ActiveDocument().If(out SqlDocument sqlDocument))
                    {
                        var analysisElapsed = sqlDocument.AnalysisElapsed;
                        var repairElapsed = sqlDocument.RepairElapsed;
                        var checkLimit = sqlDocument.CheckLimit;

                        // Each detail is written only when it has a value: non-zero analysis and
                        // repair times, and a check limit only when one is present.
                        if(analysisElapsed != TimeSpan.Zero)
                        {
                            listString.Text = "Analysis: " + analysisElapsed.ToLongString(true);
                        }

                        if(repairElapsed != TimeSpan.Zero)
                        {
                            listString.Text = "Repair: " + repairElapsed.ToLongString(true);
                        }

                        if(checkLimit.If(out int limit))
                        {
                            listString.Text = $"Check limit: {limit}";
                        }

                        // The composed text is stored on the active document as well, so it can be
                        // shown again when that document is activated.
                        sqlDocument.MessageText = listString;
                    }
                }

                // When no tracker or active document exists, the list holds only the message
                // itself.
                statusBar.SetColorText(listString, 0, 0);
            }
        }

        private async Task displayTextAsync(string message, CancellationToken token)
        {
            await ThreadHelper.JoinableTaskFactory.
                SwitchToMainThreadAsync(token);
            await Task.Run(() => displayText(message), token);
        }

        /// <summary>
        /// Satisfies IProvidesOleMenuCommandService by casting the package's menu command service.
        /// </summary>
        public OleMenuCommandService GetOleMenuCommandService()
            => (OleMenuCommandService)GetService(typeof(IMenuCommandService));
        #endregion
    }

    #region Event Arguments

    /// <summary>
    /// Pairs the syntax errors found during a parse with the document they were found in.
    /// </summary>
    public class SqlSyntaxExceptionArgs : EventArgs
    {
        public SqlSyntaxExceptionArgs(
            SqlSyntaxException[] syntaxExceptions,
            SqlDocument sqlDocument)
        {
            SyntaxExceptions = syntaxExceptions;
            SqlDocument = sqlDocument;
        }

        public SqlSyntaxException[] SyntaxExceptions { get; }

        public SqlDocument SqlDocument { get; }
    }

    /// <summary>
    /// Carries one line of text to be shown on the status bar.
    /// </summary>
    public class StatusBarTextArgs : EventArgs
    {
        public StatusBarTextArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    #endregion
}
