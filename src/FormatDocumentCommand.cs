using System;
using Core.Monads;
using Microsoft.VisualStudio.Shell;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Task = System.Threading.Tasks.Task;
using static Core.Monads.TaskExtensions;
using System.ComponentModel.Design;
using TSqlCop.Ssms;

namespace TSqlCop.Ssms {
	public class FormatDocumentCommand : BaseCommand<SqlPackage>
	{

		/// <summary>
		/// Captured in Initialize, after Register has set the package.
		/// </summary>
		protected IMaybe<SqlDocuments> anySqlDocuments;

		public override void Initialize()
		{
			base.Initialize();

			anySqlDocuments = package.AnySqlDocuments;

		}
		/// <summary>
		/// This function is the callback used to execute the command when the menu item is clicked.
		/// See Register to see how the menu item is associated with this function using
		/// OleMenuCommandService service and MenuCommand class.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event args.</param>
		public override void Execute(object sender, EventArgs e)
		{

			// Unlike the analysis command, formatting runs right here on the UI thread.
			ThrowIfNotOnUIThread("Execute");

			// Without documents the click does nothing.
			if (anySqlDocuments.If(out var sqlDocuments))
				sqlDocuments.FormatActiveDocument();

		}
	}
}
