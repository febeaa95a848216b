using System;
using Core.Monads;
using Microsoft.VisualStudio.Shell;
using Core.Collections;
using SqlConformance.Library.SqlContainment;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;
using static SqlConformance.Library.CommonFunctions;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Task = System.Threading.Tasks.Task;
using static Core.Monads.TaskExtensions;
using System.ComponentModel.Design;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Registered through CommandRegistrar; the documents are captured in Initialize, after
    /// Register.
    /// </summary>
    public class CheckConformanceCommand : BaseCommand<SqlPackage>
    {
        protected IMaybe<SqlDocuments> anySqlDocuments;

         public override void Initialize()
        {
            base.Initialize();

            // Runs after Register has set the package. In the constructor the package would still
            // be null.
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

            // Only the click is handled on the UI thread. The analysis itself runs on the thread
            // pool.
            ThrowIfNotOnUIThread("Execute");

            // The task is not awaited, so its exceptions are not seen here and the click returns
            // at once.
            if (anySqlDocuments.If(out var sqlDocuments))
                Task.Run(()=>sqlDocuments.AnalyzeActiveDocumentAsync());

        }
    }
}
