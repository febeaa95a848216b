/*
 * Creates menu commands for a package and registers them under one command set, giving out command
 * ids in sequence. Each Register call builds the command, wires it to the shared menu service,
 * advances the id, runs the command's Initialize and keeps the command for enumeration.
 */
using Microsoft.VisualStudio.Shell;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Core.Monads;
using System.Runtime.CompilerServices;
using System.Collections;
using System;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using SqlConformance.Library.SqlContainment;
using Task = System.Threading.Tasks.Task;
using static Core.Monads.TaskExtensions;
using Core.Collections;
using static SqlConformance.Library.CommonFunctions;
using Core.Dates;

namespace TSqlCop.Ssms {
    public class CommandRegistrar<TPackage> : IEnumerable<BaseCommand<TPackage>> where TPackage : Package, IProvidesOleMenuCommandService {
        protected TPackage package;
        protected System.Guid commandSet;
        protected int commandIdIncrement;
        protected List<BaseCommand<TPackage>> commands;
        protected OleMenuCommandService commandService;
        protected int commandId;

        /// <summary>
        /// The menu service is fetched once here and shared by every command registered later. Ids
        /// start at 0x100.
        /// </summary>
        public CommandRegistrar(TPackage package, System.Guid commandSet, int commandIdIncrement=0x10) {
            this.package = package;
            this.commandSet = commandSet;
            this.commandIdIncrement = commandIdIncrement;
            commands = new List<BaseCommand<TPackage>>();
            commandService = package.GetOleMenuCommandService();
            commandId = 0x100;

        }

        public void Register<TCommand>() where TCommand : BaseCommand<TPackage>, new() {

            var command = new TCommand();
            command.Register(package, commandId, commandSet, commandService);
            // With the default step of 0x10, the first three commands get 0x100, 0x110 and 0x120.
            commandId += commandIdIncrement;
            // Initialize runs after Register, so the command's package field is already set when
            // Initialize reads from it.
            command.Initialize();
            commands.Add(command);

        }

        public IEnumerator<BaseCommand<TPackage>> GetEnumerator() => commands.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
