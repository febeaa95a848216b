/*
 * Tracks the host IDE's open .sql documents, wrapping each in a SqlDocument keyed by path, and
 * re-publishes the IDE's open, close, save and window-activation callbacks as its own typed
 * events. Create fetches the DTE automation object, builds the instance with its event sources and
 * subscribes to the package's EnabledChanged. Opening a document starts a background analysis and
 * saving runs a synchronous one. Both feed refreshErrorList, which rewrites the error list through
 * the shared SqlNonConformanceSolution while its refresh is suspended. Commands such as analyze,
 * repair, format and rename act on the active tracked document and report failures through
 * ExceptionRaised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Assertions;
using Core.Collections;
using Core.Exceptions;
using Core.Monads;
using Core.Strings;
using EnvDTE;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using TSqlCop.Ssms.Markers;
using static Core.Assertions.AssertionFunctions;
using static Core.Exceptions.Throwing;
using static Core.Monads.AttemptFunctions;
using static Core.Monads.MonadFunctions;
using static System.Linq.Enumerable;
using static System.Threading.Tasks.Task;
using Task = System.Threading.Tasks.Task;

namespace TSqlCop.Ssms {
    /// <summary>
    /// Registry and event hub for SQL documents, which also enumerates the tracked SqlDocument
    /// wrappers.
    /// </summary>
    public class SqlDocuments : IDisposable, IEnumerable<SqlDocument>, IEvents
    {
        private DTE dte;
        /// <summary>
        /// The Events, DocumentEvents and WindowEvents objects are kept in fields because EnvDTE
        /// stops delivering to handlers once their event object is garbage-collected.
        /// </summary>
        private Events events;
        private DocumentEvents documentEvents;
        private WindowEvents windowEvents;
        /// <summary>
        /// Tracked wrappers keyed by path string; every lookup uses the IDE document's FullName.
        /// </summary>
        private Hash<string, SqlDocument> documents;
        private SqlNonConformanceSolution solution;
        /// <summary>
        /// Mirrors the package's enabled switch; it starts from Settings.Default.Enabled and
        /// changes only through onEnabledChanged.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// Private so that instances come from Create, which also assigns solution and hooks
        /// EnabledChanged after this constructor has subscribed the IDE handlers.
        /// </summary>
        private SqlDocuments(DTE dte, Events events, DocumentEvents documentEvents, WindowEvents windowEvents)
        {
            this.dte = dte;
            this.events = events;
            this.documentEvents = documentEvents;
            this.windowEvents = windowEvents;
            enabled = Settings.Default.Enabled;
            documents = new Hash<string, SqlDocument>();
            documentEvents.DocumentOpened += onDocumentOpened;
            documentEvents.DocumentClosing += onDocumentClosing;
            documentEvents.DocumentSaved += onDocumentSaved;
            windowEvents.WindowActivated += onWindowActivated;
        }

        /// <summary>
        /// tryTo turns a failed service lookup or DTE cast into a failed result instead of an
        /// exception, so callers must check the result before using the instance.
        /// </summary>
        public static IResult<SqlDocuments> Create(SqlPackage sqlPackage) => tryTo(() => ((DTE) Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof (Microsoft.VisualStudio.Shell.Interop.SDTE))))
            .Map(dte => {
                var events = dte.Events;
                var documentEvents = events.DocumentEvents;
                var windowEvents = events.WindowEvents;
                var sqlDocuments = new SqlDocuments(dte, events, documentEvents, windowEvents) { solution = new SqlNonConformanceSolution(sqlPackage) };
                sqlPackage.EnabledChanged += sqlDocuments.onEnabledChanged;
                return sqlDocuments;
            });

        public void RaiseEvent<TArgs>(EventHandler<TArgs> eventHandler, TArgs args)
            where TArgs : EventArgs
        {
            // A null delegate means nobody subscribed, so raising is a no-op.
            if(eventHandler == null)
                return;
            eventHandler(this, args);
        }

        public void RaiseSqlDocumentEvent(EventHandler<SqlDocumentArgs> eventHandler, SqlDocument sqlDocument)
        {
            RaiseEvent(eventHandler, new SqlDocumentArgs(sqlDocument));
        }

        /// <summary>
        /// The error list is refreshed even when RaiseEvent is false; that flag gates only the
        /// Analyzed notification.
        /// </summary>
        public void RaiseAnalyzedEvent(AnalysisData analysisData, TimeSpan elapsed)
        {
            refreshErrorList(analysisData.SqlContainer.NonConformances, analysisData.Document);
            if(analysisData.RaiseEvent)
                RaiseEvent(Analyzed, new AnalysisArgs(analysisData, elapsed));
        }

        public async Task RaiseAnalyzedEventAsync(AnalysisData analysisData, TimeSpan elapsed, CancellationToken token)
        {
            await refreshErrorListAsync(analysisData.SqlContainer.NonConformances, analysisData.Document, token);
            if(analysisData.RaiseEvent)
                RaiseEvent(Analyzed, new AnalysisArgs(analysisData, elapsed));
        }

        /// <summary>
        /// Repair results go through the same error-list refresh as analysis, so the list shows
        /// whatever non-conformances remain after the repair.
        /// </summary>
        public void RaiseRepairedEvent(AnalysisData analysisData, TimeSpan elapsed)
        {
            refreshErrorList(analysisData.SqlContainer.NonConformances, analysisData.Document);
            if(analysisData.RaiseEvent)
                RaiseEvent(Repaired, new RepairedArgs(elapsed));
        }

        public async Task RaiseRepairedEventAsync(AnalysisData analysisData, TimeSpan elapsed, CancellationToken token)
        {
            // The error-list refresh and the Repaired handlers must run on the UI thread, so the
            // method switches before the synchronous raise.
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
            RaiseRepairedEvent(analysisData, elapsed);
        }

        public event EventHandler<AnalysisArgs> Analyzed;
        public event EventHandler<RepairedArgs> Repaired;

        /// <summary>
        /// All wrappers take the new flag, but only the active document is re-analyzed or cleared;
        /// if there is no active document, the method stops after updating the flags.
        /// </summary>
        private void enabledChanged()
        {
            foreach(var document in documents.Values)
                document.Enabled = enabled;

            if(!ActiveDocument().If(out var activeDocument)) return;
            activeDocument.Enabled = enabled;

            if(enabled)
                activeDocument.RefreshAnalysis();
            else {
                // none means the message itself clears nothing; the next two lines remove the
                // active document's markers and error-list entries directly.
                RaiseMessageEvent("Automatic analysis disabled", none<IDocument>());
                MarkerPool.DeallocateMarkersForSqlDocument(activeDocument);
                solution.ClearErrors(activeDocument);
            }
        }

        /// <summary>
        /// With clearErrors left true the document's old entries are replaced; passing false
        /// appends to them instead.
        /// </summary>
        private void refreshErrorList(NonConformances nonConformances, IDocument document, bool clearErrors = true)
        {
            try
            {
                SqlPackage.BuildAnimation(true);

                // Locking on the document serializes concurrent refreshes of the same document, so
                // two analyses cannot interleave their Add calls.
                lock(document) {
                    // Suspending refresh makes the list redraw once at Show instead of once per
                    // added entry.
                    solution.SuspendRefresh();
                    if(clearErrors)
                        solution.ClearErrors(document);

                    foreach(var nonConformance in nonConformances) {
                        solution.Add(nonConformance, document);
                    }
                    solution.Show();
                }
            }
            finally
            {
                // Runs in finally so that an exception from Add or Show still resumes refresh and
                // stops the build animation.
                solution.ResumeRefresh();
                SqlPackage.BuildAnimation(false);
            }
        }

        private async Task refreshErrorListAsync(NonConformances nonConformances, IDocument document, CancellationToken token, bool clearErrors = true)
        {
            // The solution is touched only after this switch, so the whole refresh runs on the UI
            // thread.
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
            try
            {
                SqlPackage.BuildAnimation(true);
                using(await Core.Applications.Async.AsyncFunctions.asyncLock(token)) {
                    solution.SuspendRefresh();
                    if(clearErrors)
                        solution.ClearErrors(document);
                    foreach(var nonConformance in nonConformances) {
                        // On cancellation the loop stops adding, but Show still runs, so a partial
                        // list is shown: with 10 entries and cancellation after 4, only those 4
                        // appear.
                        if(token.IsCancellationRequested)
                            break;
                        solution.Add(nonConformance, document);
                    }
                    solution.Show();
                }
            }
            finally
            {
                solution.ResumeRefresh();
                SqlPackage.BuildAnimation(false);
            }
        }

        #region Public Events
        public event EventHandler<SqlDocumentArgs> Closing;
        public event EventHandler<SqlDocumentArgs> Opened;
        public event EventHandler<SqlDocumentArgs> Saved;
        public event EventHandler<ExceptionArgs> ExceptionRaised;
        public event EventHandler<StatusBarTextArgs> StatusBarText;
        public event EventHandler<SqlDocumentArgs> Activated;
        public event EventHandler<MessageArgs> Message;
        #endregion

        #region Property Changed

        /// <summary>
        /// The result has three outcomes: data raises Analyzed, a failure carrying an exception
        /// raises ExceptionRaised, and a failure without one is dropped silently.
        /// </summary>
        private async Task analyzeAsync(SqlDocument sqlDocument)
        {
            if((await sqlDocument.AnalyzeAsync()).If(out var analysisData, out var anyException))
                RaiseAnalyzedEvent(analysisData, sqlDocument.AnalysisElapsed);
            else if(anyException.If(out var exception))
                RaiseExceptionEvent(exception);
        }

        #endregion

        #region Public Raise Events

        public void RaiseClosingEvent(SqlDocument sqlDocument)
        {
            // Errors are cleared before Closing handlers run, so handlers never see stale entries
            // for the closing document.
            solution.ClearErrors(sqlDocument);
            RaiseSqlDocumentEvent(Closing, sqlDocument);
        }

        public void RaiseOpenedEvent(SqlDocument sqlDocument)
        {
            RaiseSqlDocumentEvent(Opened, sqlDocument);
            RaiseMessageEvent("Automatic analysis is " + sqlDocument.Enabled.ToString().ToLower(), none<IDocument>());
            // Run schedules the analysis on the thread pool without awaiting it, so opening
            // returns at once and the Analyzed event arrives later.
            Run(() => analyzeAsync(sqlDocument));
        }

        public void RaiseSavedEvent(SqlDocument sqlDocument) => RaiseSqlDocumentEvent(Saved, sqlDocument);

        public void RaiseActivatedEvent(SqlDocument sqlDocument) => RaiseSqlDocumentEvent(Activated, sqlDocument);

        public void RaiseExceptionEvent(Exception exception) => RaiseEvent(ExceptionRaised, new ExceptionArgs(exception));

        /// <summary>
        /// Throws builds an exception from the message text so that string-only failures travel
        /// through the same ExceptionRaised event.
        /// </summary>
        public void RaiseExceptionMessageEvent(string message) => RaiseEvent(ExceptionRaised, new ExceptionArgs(Throws(message)));

        public void RaiseMessageEvent(string message, IMaybe<IDocument> documentForClearingErrors)
        {
            // Subscribers get the message first; only then are the given document's errors
            // cleared, if one was passed.
            RaiseEvent(Message, new MessageArgs(message, documentForClearingErrors));
            if(documentForClearingErrors.If(out var document))
                solution.ClearErrors(document);
        }

        public void RaiseMessageEvent(string message, NonConformances nonConformances, IDocument document)
        {
            // The error list is rebuilt from the supplied non-conformances before the message goes
            // out, and the message itself clears nothing.
            refreshErrorList(nonConformances, document);
            RaiseEvent(Message, new MessageArgs(message, none<IDocument>()));
        }

        #endregion Public Raise Events

        #region Document Events

        private void onEnabledChanged(object sender, EnabledArgs e)
        {
            enabled = e.Enabled;
            enabledChanged();
        }

        /// <summary>
        /// The handler returns at once; the activation work runs on the thread pool.
        /// </summary>
        private void onWindowActivated(Window gotFocus, Window lostFocus) => Run(() => windowActivated(gotFocus));

        private void onDocumentClosing(Document document)
        {
            // Documents that were never tracked, such as non-.sql files, are ignored.
            if(!documents.If(document.FullName, out var sqlDocument, null))
                return;
            // Removal comes before the Closing event, so handlers enumerating this collection no
            // longer see the document; disposal comes last, after handlers have used it.
            documents.Remove(document.FullName);
            RaiseClosingEvent(sqlDocument);
            sqlDocument.Dispose();
        }

        private void onDocumentOpened(Document document)
        {
            // The suffix test is case-sensitive, so a file ending in .SQL is not tracked, and an
            // already tracked path is not wrapped twice.
            if(documents.ContainsKey(document.FullName) || !document.FullName.EndsWith(".sql"))
                return;
            if(SqlDocument.Create(document, this, enabled).If(out var newDocument, out var exception))
            {
                // A rename clears the error entries filed under the old name; syntax errors are
                // routed to onSqlSyntaxExceptions.
                newDocument.FileNameChanged += (object sender, FileNameChangedArgs args) => onFileNameChanged(args);
                newDocument.ExceptionRaised += (object sender, SqlSyntaxExceptionArgs args) => onSqlSyntaxExceptions(args);
                documents[newDocument.FileName] = newDocument;
                RaiseOpenedEvent(newDocument);
            }
            else
                RaiseExceptionEvent(exception);
        }

        /// <summary>
        /// A tracked document gets Saved and then a synchronous re-analysis.
        /// </summary>
        private void onDocumentSaved(Document document)
        {
            if(documents.If(document.FullName, out var sqlDocument, null))
            {
                RaiseSavedEvent(sqlDocument);
                if(sqlDocument.Analyze().If(out var analysisData, out var failure))
                    RaiseAnalyzedEvent(analysisData, sqlDocument.AnalysisElapsed);
                else if(failure.If(out var exception))
                    RaiseExceptionEvent(exception);
            }
            else
            {
                // An untracked save, for example a file first saved under a .sql name, prunes
                // closed wrappers and is then handled as if just opened.
                removeClosedFiles();
                onDocumentOpened(document);
            }
        }

        private void removeClosedFiles()
        {
            // ToArray takes a snapshot so that entries can be removed from the hash without
            // modifying it while it is enumerated.
            var itemsToRemove = documents.Where(i => !i.Value.IsOpen).ToArray();
            foreach(var (key, document) in itemsToRemove) {
                solution.ClearErrors(document);
                MarkerPool.DeallocateMarkersForSqlDocument(document);
                documents.Remove(key);
                document.Dispose();
            }
        }

        void onFileNameChanged(FileNameChangedArgs args) => solution.ClearErrors(args.OldFileName);

        /// <summary>
        /// Syntax errors replace the document's entries. With three exceptions, three entries are
        /// added, and the status bar shows only the first message.
        /// </summary>
        void onSqlSyntaxExceptions(SqlSyntaxExceptionArgs args)
        {
            solution.ClearErrors(args.SqlDocument);
            var message = none<string>();

            foreach(SqlSyntaxException exception in args.SyntaxExceptions)
            {
                if(message.IsNone)
                    message = exception.Message.Some();
                solution.Add(exception, args.SqlDocument);
            }

            if(message.If(out var value))
                StatusBarText?.Invoke(this, new StatusBarTextArgs(value));
        }

        #endregion Document Events

        #region Public Methods

        /// <summary>
        /// Fails with "Open a document first" when the IDE has no active document; tryTo turns a
        /// failing lookup, such as an active document that is not tracked, into a failed result.
        /// </summary>
        public IResult<SqlDocument> ActiveDocument() => assert(() => (object) dte.ActiveDocument).Must().Not.BeNull().OrFailure("Open a document first")
            .Map(o => (Document) o)
            .SelectMany(activeDocument => tryTo(() => documents[activeDocument.FullName]), (activeDocument, document) => document);

        private void windowActivated(Window gotFocus)
        {
            // A missing window or document gives an empty name, which the next check rejects.
            var name = gotFocus?.Document?.FullName ?? "";
            if(name.IsEmpty() || !name.EndsWith(".sql"))
                return;

            if(documents.If(name, out var document, null))
            {
                // A pending exception is reported once on focus and then cleared, so refocusing
                // the window does not repeat it.
                if(document.ExceptionSkipOnFocus.If(out var exception))
                {
                    if(!document.DialogShown)
                        document.DialogShown = true;
                    RaiseExceptionEvent(exception);
                    document.ExceptionSkipOnFocus = none<Exception>();
                }
                RaiseActivatedEvent(document);
            }
        }

        /// <summary>
        /// Synchronous command path: a missing active document and a failed analysis are both
        /// reported through ExceptionRaised.
        /// </summary>
        public void AnalyzeActiveDocument()
        {
            if(ActiveDocument().If(out var activeDocument, out var failure))
            {
                if(activeDocument.Analyze().If(out var analysisData, out var exceptionOption))
                    RaiseAnalyzedEvent(analysisData, activeDocument.AnalysisElapsed);
                else if(exceptionOption.If(out var exception))
                    RaiseExceptionEvent(exception);
            }
            else
                RaiseExceptionEvent(failure);
        }

        /// <summary>
        /// Same as AnalyzeActiveDocument, except that it awaits the analysis; the Analyzed event is
        /// raised on whichever thread resumes the method.
        /// </summary>
        public async Task AnalyzeActiveDocumentAsync()
        {
            if(ActiveDocument().If(out var activeDocument, out var failure))
            {
                if((await activeDocument.AnalyzeAsync()).If(out var analysisData, out var exceptionOption))
                    RaiseAnalyzedEvent(analysisData, activeDocument.AnalysisElapsed);
                else if(exceptionOption.If(out var exception))
                    RaiseExceptionEvent(exception);
            }
            else
                RaiseExceptionEvent(failure);
        }

        /// <summary>
        /// Only a missing active document is reported here; repair results reach subscribers
        /// through the document's own calls.
        /// </summary>
        public async Task RepairActiveDocumentAsync()
        {
            if(ActiveDocument().If(out var activeDocument, out var failure))
                await activeDocument.RepairAnalysisDataAsync();
            else
                RaiseExceptionEvent(failure);
        }

        public void FormatActiveDocument()
        {
            if(ActiveDocument().If(out var activeDocument, out var failure))
            {
                // Format returns a result, and IfNot yields its exception only when formatting
                // failed.
                if(activeDocument.Format().IfNot(out var exception))
                    RaiseExceptionEvent(exception);
            }
            else
                RaiseExceptionEvent(failure);
        }

        public void RenameObjectOnActiveDocument()
        {
            if(ActiveDocument().If(out var activeDocument, out var failure))
                activeDocument.RenameObject();
            else
                RaiseExceptionEvent(failure);
        }

        #endregion Public Methods

        #region IDispose

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or
        ///     resetting unmanaged resources.
        /// </summary>
        private void dispose()
        {
            // Disposes every tracked wrapper; Dispose and the finalizer share this path.
            foreach(var (key, document) in documents)
                document.Dispose();
            GC.SuppressFinalize(this);
        }

        public void Dispose() => dispose();

        /// <summary>
        /// Enumeration yields the wrappers only, not their path keys.
        /// </summary>
        public IEnumerator<SqlDocument> GetEnumerator() => documents.Select((item) => item.Value).GetEnumerator();

        /// <summary>
        /// The finalizer runs the same cleanup as Dispose for an instance that was never disposed.
        /// </summary>
        ~SqlDocuments()
        {
            dispose();
        }

        #endregion IDispose

        #region IEnumerable

        /// <summary>
        /// The non-generic enumerator forwards to the typed one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion
    }
}
