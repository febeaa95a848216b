using System;
using System.Threading.Tasks;
using Core.Monads;
using Microsoft.VisualStudio.Shell;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Task = System.Threading.Tasks.Task;
using System.ComponentModel.Design;
using static Core.Monads.TaskExtensions;
using SqlConformance.Library.SqlContainment;

namespace TSqlCop.Ssms
{
	/// <summary>
	/// Command handler
	/// </summary>
	public class AutomaticConformanceCommand : BaseCommand<SqlPackage>
	{

		/// <summary>
		/// The menu check mark starts in step with the package's enabled state at registration.
		/// </summary>
		public override void InitializeMenu(MenuCommand menuCommand)
		{

			menuCommand.Checked = package.Enabled;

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

			// The package state and the menu check are changed only from the UI thread, so calls
			// from elsewhere throw.
			ThrowIfNotOnUIThread("Execute");

			package.Enabled = !package.Enabled;

			// Only a MenuCommand sender gets its check mark updated. Other senders flip the state
			// without a visible change.
			if (sender is MenuCommand mc)
				mc.Checked = package.Enabled;

		}
	}
}
