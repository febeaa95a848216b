using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Core.Monads;

namespace TSqlCop.Ssms {
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class CheckConformance {

        /// <summary>
        /// Command ID.
        /// </summary>
        private const int COMMAND_ID = 0x100;
        /// <summary>
        /// These three offsets are declared but not read in this class.
        /// </summary>
        private const int EDITOR_POSITION_OFFSET = 1;
        private const int INITIAL_LINE_OFFSET = -1;
        private const int INITIAL_COLUMN_OFFSET = -1;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("30916D63-F09F-4D9D-BB8B-1981B56531E6");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly SqlPackage package;

        /// <summary>
        /// Captured once in the constructor, so it keeps the package's documents as they were at
        /// that point.
        /// </summary>
        private Core.Monads.IMaybe<SqlDocuments> anySqlDocuments;

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckConformance"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        /// <param name="commandService">Command service to add command to, not null.</param>
        private CheckConformance(SqlPackage package, OleMenuCommandService commandService)
        {
            // A null package fails at once, before any command is added to the service.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            var menuCommandID = new CommandID(CommandSet, COMMAND_ID);
            var menuItem = new MenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
            // The field is set after the menu item is added. Execute only runs on a click, so it
            // sees the field already set.
            anySqlDocuments = package.AnySqlDocuments;
        
    }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static CheckConformance Instance { get; set;
        }

        /// <summary>
        /// Gets the any SQL document.
        /// </summary>
        /// <value>
        /// Any SQL document.
        /// </value>
        public IMaybe<SqlDocuments> CurrentSqlDocuments => anySqlDocuments;

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(SqlPackage package, OleMenuCommandService commandService)
        {
            // Each call replaces the single instance and adds another menu command with the same
            // id.
            Instance = new CheckConformance(package, commandService);
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void Execute(object sender, EventArgs e)
        {

            // Document analysis and disposal here assume the UI thread.
            ThrowIfNotOnUIThread("Execute");

            // The documents captured at construction are disposed first, before a fresh lookup.
            if (anySqlDocuments.If(out var sqlDocuments))
                sqlDocuments.Dispose();

            // Reads the package property again rather than the field, so it may return a different
            // documents object.
            if (package.AnySqlDocuments.If(out sqlDocuments))
                sqlDocuments.AnalyzeActiveDocument();

        }


    }
}
