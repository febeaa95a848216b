using Core.Computers;
using Core.Monads;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;

namespace TSqlCop.Ssms {


	/// <summary>
	/// Command handler
	/// </summary>
	public class FormatDocument {

		/// <summary>
		/// Command ID.
		/// </summary>
		private const int COMMAND_ID = 0x0120;

		/// <summary>
		/// Command menu group (command set GUID).
		/// </summary>
		public static readonly Guid CommandSet = new Guid("30916D63-F09F-4D9D-BB8B-1981B56531E6");

		/// <summary>
		/// Set once in the constructor, so later changes to the package's documents are not seen
		/// here.
		/// </summary>
		private Core.Monads.IMaybe<SqlDocuments> anySqlDocuments;

		/// <summary>
		/// Initializes a new instance of the <see cref="FormatDocument"/> class.
		/// Adds our command handlers for menu (commands must exist in the command table file)
		/// </summary>
		/// <param name="package">Owner package, not null.</param>
		/// <param name="commandService">Command service to add command to, not null.</param>
		public FormatDocument(SqlPackage package, OleMenuCommandService commandService)
		{
			// A null service throws before the menu item is built.
			commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));


			// Uses id 0x120 in the shared command set; it must match the command table entry.
			var menuCommandID = new CommandID(CommandSet, COMMAND_ID);
			var menuItem = new MenuCommand(this.Execute, menuCommandID);
			commandService.AddCommand(menuItem);

			// The package itself is not kept; only its documents are captured.
			anySqlDocuments = package.AnySqlDocuments;




		}

		/// <summary>
		/// Gets the instance of the command.
		/// </summary>
		public static FormatDocument Instance {
			get;
			set;
		}

		/// <summary>
		/// Initializes the singleton instance of the command.
		/// </summary>
		/// <param name="package">Owner package, not null.</param>
		public static void Initialize(SqlPackage package, OleMenuCommandService commandService) => Instance = new FormatDocument(package, commandService);

		/// <summary>
		/// This function is the callback used to execute the command when the menu item is clicked.
		/// See the constructor to see how the menu item is associated with this function using
		/// OleMenuCommandService service and MenuCommand class.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event args.</param>
		public void Execute(object sender, EventArgs e)
		{

			// Formatting the active document is done on the UI thread.
			ThrowIfNotOnUIThread("Execute");

			// Without documents the click does nothing.
			if (anySqlDocuments.If(out var sqlDocuments))
				sqlDocuments.FormatActiveDocument();

		}
	}
}
