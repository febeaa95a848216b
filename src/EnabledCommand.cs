/*
 * Adds a checkable menu command that toggles the package's Enabled flag. The constructor registers
 * the command under the shared command set with id 0x130 and sets its check mark from the current
 * flag. Execute flips the flag and sets the check mark to match.
 */
using System;
using System.ComponentModel.Design;
using Core.Computers;
using Core.Monads;
using Microsoft.VisualStudio.Shell;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Core.Dates;
using Core.Collections;

namespace TSqlCop.Ssms {
    /// <summary>
    /// Command handler
    /// </summary>
    public class EnabledCommand {
        public static readonly Guid CommandSet = new Guid("30916D63-F09F-4D9D-BB8B-1981B56531E6");

        private const int COMMAND_ID = 0x0130;

        private SqlPackage package;
        public static void Initialize(SqlPackage package, OleMenuCommandService commandService)
        {

            Instance = new EnabledCommand(package, commandService);

        }

        public static EnabledCommand Instance { get; set; }

        public EnabledCommand(SqlPackage package, OleMenuCommandService commandService)
        {

            this.package = package;

            // A null service throws ArgumentException here, before any menu item is created.
            commandService = commandService ?? throw new ArgumentException("commandService");

            var menuCommandID = new CommandID(CommandSet, COMMAND_ID);

            var menuItem = new MenuCommand(Execute, menuCommandID);
            commandService.AddCommand(menuItem);

            menuItem.Checked = this.package.Enabled;

        }
        public void Execute(object sender, EventArgs e)
        {

            ThrowIfNotOnUIThread("Execute");

            package.Enabled = !package.Enabled;

            // The clicked MenuCommand passes itself as the sender, so its check mark follows the
            // new flag. A sender of another type leaves the check mark unchanged.
            if (sender is MenuCommand mc)
                mc.Checked = package.Enabled;


        }

    }
}
