using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Applications.Async;
using Core.Monads;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using Task = System.Threading.Tasks.Task;
using static Microsoft.VisualStudio.VSConstants;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Lists all the errors for all files within the registered, current solution
    /// </summary>
    public class SqlNonConformanceSolution
    {
        /// <summary>
        /// Subtracted from the one-based positions the analyzer reports, giving the zero-based Line
        /// and Column the error list uses. For example, segment line 12, column 5 becomes task line
        /// 11, column 4.
        /// </summary>
        private const int INITIAL_LINE_OFFSET = -1;
        private const int INITIAL_COLUMN_OFFSET = -1;
        private IVsSolution solution;
        private EnvDTE80.DTE2 dte;
        private ErrorListProvider errorListProvider;
        private IVsHierarchy hierarchy;
        /// <summary>
        /// Serializes removals from errorListProvider.Tasks between ClearErrors and
        /// ClearErrorsAsync.
        /// </summary>
        private Object lockObject;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlNonConformanceSolution"/>
        /// class. Call one for every, single solution
        /// </summary>
        /// <param name="package"></param>
        public SqlNonConformanceSolution(SqlPackage package)
        {
            solution = (IVsSolution)Package.GetGlobalService(typeof(IVsSolution));
            dte = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            errorListProvider = new ErrorListProvider(package);
            lockObject = new Object();
        }

        /// <summary>
        /// Suspends refreshing, the error list window
        /// </summary>
        public void SuspendRefresh() => errorListProvider.SuspendRefresh();

        /// <summary>
        /// Resumes, refreshing, the error list window
        /// </summary>
        public void ResumeRefresh() => errorListProvider.ResumeRefresh();

        /// <summary>
        /// Clears the errors
        /// </summary>
        /// <param name="document"></param>
        public void ClearErrors(IDocument document) => ClearErrors(document.FileName);

        /// <summary>
        /// Clears the errors associated with the file name
        /// </summary>
        /// <param name="fileName"></param>
        public void ClearErrors(string fileName)
        {
            try
            {
                lock (lockObject)
                {
                    // Suspended inside the lock and resumed in finally, so the list redraws once
                    // after all removals, and still resumes if a removal throws.
                    errorListProvider.SuspendRefresh();

                    // Walk backwards so RemoveAt(i) only shifts entries already visited. A forward
                    // loop would skip the entry after each removal.
                    for (var i = errorListProvider.Tasks.Count - 1; i >= 0; i--)
                    {
                        // Exact, case-sensitive string match, so a path differing only in letter
                        // case is left in the list.
                        if (errorListProvider.Tasks[i].Document == fileName)
                        {
                            // Couldn't find another way of removing this. 
                            // Of course, we have to use RemoveAt and not Remove
                            errorListProvider.Tasks.RemoveAt(i);
                        }
                    }
                }
            }
            finally
            {
                errorListProvider.ResumeRefresh();
            }
        }

        /// <summary>
        /// Clears the errors - asynchronously
        /// </summary>
        /// <param name="document"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<ICompletion<Unit>> ClearErrorsAsync(IDocument document, CancellationToken token)
        {
            return await ClearErrorsAsync(document.FileName, token);
        }

        /// <summary>
        /// Clears the errors - asynchronously
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<ICompletion<Unit>> ClearErrorsAsync(string fileName, CancellationToken token)
        {
            // Cancellation is checked per entry, so a cancelled run may leave the list partly
            // cleared, with only the higher indices removed.
            return await AsyncFunctions.runAsync(t =>
             {
                 for (var i = errorListProvider.Tasks.Count - 1; i >= 0; i--)
                 {
                     if (token.IsCancellationRequested)
                     {
                         return MonadFunctions.cancelled<Unit>();
                     }

                     // The lock is taken per entry rather than for the whole loop, so other
                     // callers can interleave between removals.
                     lock (lockObject)
                     {
                         // Count may have shrunk since i was chosen, so the index is checked again
                         // under the lock.
                         if (i < errorListProvider.Tasks.Count &&
                             errorListProvider.Tasks[i].Document == fileName)
                         {
                             errorListProvider.Tasks.RemoveAt(i);
                         }
                     }
                 }

                 return Unit.Completed();
             }, token);
        }

        /// <summary>
        /// Opens the file through its project, then places the caret at the zero-based line and
        /// column. Returns quietly if the open fails or yields no frame.
        /// </summary>
        private static void openDocumentAndNavigateTo(string path, int line, int column)
        {
            if (Package.GetGlobalService(typeof(IVsUIShellOpenDocument)) is IVsUIShellOpenDocument shellOpenDocument)
            {
                var logicalView = LOGVIEWID_Any;

                if (ErrorHandler.Failed(shellOpenDocument.OpenDocumentViaProject(path, ref logicalView, out _, out _, out _, out var frame)) ||
                    frame == null)
                {
                    return;
                }

                frame.GetProperty(
                    (int)__VSFPROPID.VSFPROPID_DocData, out var document);

                // The document data may be the text buffer itself or a provider of one. Any other
                // kind is ignored and no navigation happens.
                switch (document)
                {
                    case VsTextBuffer textBuffer:
                        navigateToLineAndColumn(textBuffer, logicalView, line, column);
                        break;

                    case IVsTextBufferProvider bufferProvider:
                        // A failed HRESULT throws here, out through the Navigate handler.
                        ErrorHandler.ThrowOnFailure(bufferProvider.GetTextBuffer(out var textLines));
                        if (textLines is VsTextBuffer vsTextBuffer)
                        {
                            navigateToLineAndColumn(vsTextBuffer, logicalView, line, column);
                        }
                        break;
                }
            }
        }

        private static void navigateToLineAndColumn(
            IVsTextBuffer buffer, Guid logicalView, int line, int column)
        {
            if (Package.GetGlobalService(
                    typeof(VsTextManagerClass)) is IVsTextManager textManager)
            {
                // Start and end are the same point, so the caret is placed with no selection.
                textManager.NavigateToLineAndColumn(buffer, ref logicalView, line, column, line, column);
            }
        }

        /// <summary>
        /// Navigates to the line in the code window
        /// </summary>
        /// <param name="sender"></param>
        private static void navigateDocument(object sender)
        {
            // Only Shell.Task senders navigate; anything else is ignored.
            if (sender is Microsoft.VisualStudio.Shell.Task errorTask)
            {
                openDocumentAndNavigateTo(errorTask.Document, errorTask.Line, errorTask.Column);
            }
        }

        /// <summary>
        /// Add a non-conformance to the task list for a given file
        /// </summary>
        /// <param name="nonConformance"></param>
        /// <param name="document"></param>
        public void Add(SqlConformance.Library.SqlConformance.NonConformance nonConformance, IDocument document)
        {
            // The hierarchy field is overwritten on every Add. Each task keeps the value looked up
            // for its own file at the time it was added.
            solution.GetProjectOfUniqueName(document.FileName, out hierarchy);

            var errorTask = new ErrorTask
            {
                ErrorCategory = TaskErrorCategory.Error,
                Category = TaskCategory.BuildCompile,
                Text = nonConformance.Message,
                Document = document.FileName,
                Line = nonConformance.Segment.Line + INITIAL_LINE_OFFSET,
                Column = nonConformance.Segment.Column + INITIAL_COLUMN_OFFSET,
                HierarchyItem = hierarchy
            };

            // The handler captures this non-conformance, so the status bar shows its message.
            // Nothing happens while the IDE has no active document.
            errorTask.Navigate += (sender, e) =>
            {
                if (dte.ActiveDocument == null)
                {
                    return;
                }

                navigateDocument(sender);

                dte.StatusBar.Text = nonConformance.Message;
            };

            errorListProvider.Tasks.Add(errorTask);
        }

        /// <summary>
        /// Add an error raised when parsing the TSQL
        /// </summary>
        /// <param name="sqlSyntaxException"></param>
        /// <param name="document"></param>
        public void Add(SqlSyntaxException sqlSyntaxException, IDocument document)
        {
            solution.GetProjectOfUniqueName(document.FileName, out hierarchy);

            var errorTask = new ErrorTask
            {
                ErrorCategory = TaskErrorCategory.Error,
                Category = TaskCategory.BuildCompile,
                Text = sqlSyntaxException.Message,
                Document = document.FileName,
                Line = sqlSyntaxException.Line + INITIAL_LINE_OFFSET,
                Column = sqlSyntaxException.Column + INITIAL_COLUMN_OFFSET,
                HierarchyItem = hierarchy
            };

            errorTask.Navigate += (sender, e) =>
            {
                if (dte.ActiveDocument == null)
                {
                    return;
                }

                // WORKAROUND
                // By default, the error list window navigates to the zero-based location minus one,
                // so one is added while navigating to the error marker manually
                errorTask.Line += 1;
                // This goes through the provider's own navigation, unlike the conformance handler,
                // which opens the document directly.
                errorListProvider.Navigate(errorTask, LOGVIEWID_Any);
                // Restored so the stored and displayed line stays zero-based.
                errorTask.Line -= 1;

                dte.StatusBar.Text = sqlSyntaxException.Message;
            };

            errorListProvider.Tasks.Add(errorTask);
        }

        /// <summary>
        /// Displays the tasks
        /// </summary>
        public void Show() => errorListProvider.Show();
    }
}
