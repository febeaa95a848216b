using System;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.VisualStudio.Shell;

namespace TSqlCop.Ssms
{
	/// <summary>
	/// Base class for VSIX commands. All inheriting classes must be initialized with a call to Initialize().
	/// </summary>
	public abstract class BaseCommand<TPackage> where TPackage : Package
	{

		/// <summary>
		/// These fields are set by Register. Until then they are default, so Initialize and Execute
		/// must run after it.
		/// </summary>
		protected TPackage package;
		protected int commandId;
		protected Guid commandSet;
		protected OleMenuCommandService commandService;


		/// <summary>
		/// This function is the callback used to execute the command when the menu item is clicked.
		/// See Register to see how the menu item is associated with this function using
		/// OleMenuCommandService service and MenuCommand class.
		/// </summary>
		/// <param name="sender">Event sender.</param>
		/// <param name="e">Event args.</param>
		public abstract void Execute(object sender, EventArgs e);

		/// <summary>
		/// Initializes the command supplying a callback for when the command is called; gets the command ids from the command set under the specified parent guid; and, associates the command id with the callback.
		/// Basically, wires up this command, as a .NET object, to the register command parent and id for execution.
		/// </summary>
		/// <param name="package">Owning package, not null.</param>
		public void Register(TPackage package, int commandId, Guid commandSet, OleMenuCommandService commandService)
		{

			this.package = package;
			this.commandId = commandId;
			this.commandSet = commandSet;
			this.commandService = commandService;

			// The command set and the id together identify the menu entry in the command table.
			CommandID cId = new CommandID(commandSet, commandId);
			MenuCommand mc = new MenuCommand(Execute, cId);
			commandService.AddCommand(mc);

			// Runs after AddCommand, so overrides can adjust the menu item already in the service.
			InitializeMenu(mc);

		}

		public virtual void InitializeMenu(MenuCommand menuCommand) { }

		/// <summary>
		/// Called by CommandRegistrar after Register, when the package field is already set.
		/// </summary>
		public virtual void Initialize() { }
	}
}
