/*
 * Wraps an open SQL editor document, runs conformance analysis on its text, and writes repairs,
 * formatting and renames back into the editor buffer. Text changes go through a short debounce,
 * then either re-check the one statement holding the edit and merge it into the cached result, or
 * re-analyse the whole text. Results are cached per file name in a static table shared by all
 * instances. Cancellation sources are also keyed by file name, so a rename must move both the
 * cache entry and the source. Slicer-based edits need Reset first, then SetText calls, then Update
 * or UpdateOrdered. PauseAnalysis stops refreshes while a repair rewrites the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Core.Applications.Async;
using Core.Computers;
using Core.Dates;
using Core.Collections;
using Core.Exceptions;
using Core.Monads;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using SqlConformance.Library.Repairs;
using SqlConformance.Library.Names;
using TSqlCop.Ssms.Markers;
using static Core.Monads.MonadFunctions;
using static Core.Monads.AttemptFunctions;
using static Core.Applications.Async.AsyncFunctions;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace TSqlCop.Ssms
{
    public class SqlDocument : IDisposable, IDocument, IRepairTarget, IUpdateText
    {
        const string MESSAGE_NOTHING_TO_REPAIR = "Nothing to repair";
        const string MESSAGE_ANALYZING = "Analyzing...";

        const string MESSAGE_WAIT_FOR_ANALYSIS =
            "Analyzing... Wait for analysis to complete before requesting repair";

        const string MESSAGE_REPAIRING = "Repairing...";
        const string MESSAGE_REPAIR_CANCELLED = "Repair cancelled";
        const string MESSAGE_CANCELLED = "Cancelled";
        /// <summary>
        /// Shared by every instance and keyed by full file name. It holds the last good analysis,
        /// which incremental refreshes merge into and repairs read from. Entries move on rename and
        /// are removed after a failed async analysis or a completed repair.
        /// </summary>
        static Hash<string, AnalysisData> analysisDataCache = new Hash<string, AnalysisData>();

        Document document;
        TextDocument textDocument;
        /// <summary>
        /// Collects replacements against the currentText snapshot; Update or UpdateOrdered turns
        /// them into the new buffer text.
        /// </summary>
        ActiveSlicer slicer;
        /// <summary>
        /// Filled by SetDeferredText and drained one pair at a time by GetDeferredText; this class
        /// itself never applies the queued pairs.
        /// </summary>
        DeferredTextQueue queue;
        /// <summary>
        /// Passed to every ReplaceText call so inserted text has its newlines normalized.
        /// </summary>
        int flags;
        /// <summary>
        /// When set, the next successful analysis raises ConfigurationFile instead of the analysed
        /// event and then clears the flag.
        /// </summary>
        bool configurationFileToBeShown;

        public TimeSpan AnalysisElapsed { get; set; } = TimeSpan.Zero;
        public TimeSpan RepairElapsed { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Copied from the last successful analysis, sync or async.
        /// </summary>
        public IMaybe<int> CheckLimit { get; set; } = none<int>();
        public IMaybe<Exception> ExceptionSkipOnFocus { get; set; } = none<Exception>();
        public string MessageText { get; set; } = string.Empty;

        /// <summary>
        /// Half of MarkerKey. UpdateVersion bumps it so markers made under an earlier key can be
        /// told apart from new ones.
        /// </summary>
        DateTime version = DateTime.Now;
        TextLinesEventListener listener;
        IEvents events;
        bool enabled;
        /// <summary>
        /// Turning analysis off restarts the file's cancellation source, the same step a text
        /// change takes before a statement refresh.
        /// </summary>
        public bool Enabled { get => enabled;
            set
            {
                enabled = value;

                if (!enabled)
                {
                    CancellationManager.Restart(FileName);
                }
            }
        }
        /// <summary>
        /// Snapshot taken by Reset. GetText, SetText and Update all index into it, so it stays
        /// empty until Reset runs.
        /// </summary>
        string currentText = "";
        /// <summary>
        /// Times a statement-level refresh. It starts in onTextLineChangedAsync, is stopped on
        /// every exit path, and its reading appears in the update message.
        /// </summary>
        AnimatedStopwatch stopwatch = new AnimatedStopwatch();

        public SqlDocument(Document document, TextDocument textDocument, TextLinesEventListener listener,
            IEvents events)
        {
            this.document = document;
            this.textDocument = textDocument;
            this.listener = listener;
            // Each change event runs on the thread pool and is not awaited. Overlapping events can
            // run concurrently and rely on the debounce and the cancellation restart.
            this.listener.TextLineChange += (sender, e) => Task.Run(() => onTextLineChangedAsync(e));
            this.events = events;
            // Kept separately from document.FullName so analyzeAsync and Analyze can detect a
            // save-as or rename by comparing the two.
            FileName = document.FullName;
            slicer = new ActiveSlicer();
            queue = new DeferredTextQueue();
            flags = (int) vsEPReplaceTextOptions.vsEPReplaceTextNormalizeNewlines;
            // One cancellation source per file name; it is disposed in dispose or replaced when
            // the name changes.
            CancellationManager.Create(FileName);
        }

        /// <summary>
        /// Fails if the document has no TextDocument object or no buffer can be obtained. Enabled
        /// is set in the initializer, so the property setter runs, and a false value restarts the
        /// new source.
        /// </summary>
        public static IResult<SqlDocument> Create(Document document, IEvents events, bool enabled) =>
            from textDocument in tryTo(() => (TextDocument) document.Object("TextDocument"))
            from buffer in Common.GetBuffer()
            select new SqlDocument(document, textDocument, new TextLinesEventListener(buffer), events)
            {Enabled = enabled};

        /// <summary>
        /// The DTE object lookup needs the UI thread, which is why callers go through CreateAsync
        /// and switch threads first.
        /// </summary>
        static async Task<ICompletion<SqlDocument>> createAsync(Document document, IEvents events, bool enabled,
            CancellationToken token) =>
            await (from textDocument in runAsync(t => ((TextDocument) document.Object("TextDocument")).Completed(t), token)
            from buffer in Common.GetBufferAsync(token)
            select new SqlDocument(document, textDocument, new TextLinesEventListener(buffer), events)
                {Enabled = enabled});

        public static async Task<ICompletion<SqlDocument>> CreateAsync(Document document, IEvents events,
            bool enabled, CancellationToken token)
        {
            // switch to main thread
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
            return await createAsync(document, events, enabled, token);
        }

        /// <summary>
        /// Debounce: reads the whole buffer, waits 10 ms and reads it again. Any keystroke in that
        /// window returns false and drops this event, leaving the later event to trigger analysis.
        /// </summary>
        async Task<bool> textNotChangedAfterDelay()
        {
            var actual = Text;
            await Task.Delay(10);
            return actual == Text;
        }

        async Task onTextLineChangedAsync(TextChangeArgs args)
        {
            if (PauseAnalysis || !Enabled) return;

            var textNotChanged = await textNotChangedAfterDelay();

            if (textNotChanged)
            {
                // Without cached data there is nothing to merge a single statement into, so only a
                // full analysis is possible.
                if (analysisDataCache.If(FileName, out var analysisData))
                {
                    events.RaiseMessageEvent("Analyzing statement...", none<IDocument>());

                    // Restarted before the statement work so this run gets a fresh source, which
                    // refreshAnalysisAsync(statement, ...) then reads.
                    CancellationManager.Restart(FileName);

                    stopwatch.Start();

                    var textLineChanges = args.TextLineChanges;
                    // Several separate line changes in one event are not tracked per statement, so
                    // they fall back to a full refresh.
                    if (textLineChanges.Length > 1)
                    {
                        stopwatch.Stop();
                        await refreshAnalysisAsync();
                        return;
                    }

                    var textLineChange = textLineChanges[0];
                    int oldLineCount = textLineChange.iOldEndLine - textLineChange.iStartLine;
                    int newLineCount = textLineChange.iNewEndLine - textLineChange.iStartLine;
                    if (oldLineCount != newLineCount)
                    {
                        stopwatch.Stop();
                        await refreshAnalysisAsync();
                        return;
                    }

                    // Incremental only when one cached statement fully contains the changed span;
                    // an edit that crosses a statement boundary re-analyses everything.
                    if (statementBy(analysisData, textLineChange).If(out var statement))
                    {
                        await refreshAnalysisAsync(statement, analysisData);
                    }
                    else
                    {
                        stopwatch.Stop();
                        await refreshAnalysisAsync();
                    }
                }
                else
                {
                    await refreshAnalysisAsync();
                }
            }
        }

        /// <summary>
        /// Full refresh: it drops the document's markers and bumps the version before analysing. It
        /// returns silently while paused, and also when analysis ends cancelled with no exception,
        /// as with marked syntax errors.
        /// </summary>
        async Task refreshAnalysisAsync()
        {
            if (PauseAnalysis) return;

            MarkerPool.DeallocateMarkersForSqlDocument(this);
            UpdateVersion();

            var source = CancellationManager.Source(FileName);

            // switch to main thread to retrieve textual data
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(source.Token);

            if ((await AnalyzeAsync()).If(out var analysisData, out var anyException))
            {
                // The analysis may have renamed the document, which disposes the source taken above.
                await events.RaiseAnalyzedEventAsync(analysisData, AnalysisElapsed, CancellationManager.Source(FileName).Token);
            }
            else
            {
                if (anyException.If(out var exception))
                {
                    events.RaiseExceptionEvent(exception);
                }
            }
        }

        /// <summary>
        /// Re-parses only the statement's segment, clears that segment's markers and
        /// non-conformances from the old data, checks the statement, merges the old data in and
        /// re-caches. The finally block stops the stopwatch on every path, including early returns
        /// and failures.
        /// </summary>
        async Task refreshAnalysisAsync(Statement statement, AnalysisData oldAnalysisData)
        {
            try
            {
                if (PauseAnalysis)
                {
                    stopwatch.Stop();
                    return;
                }

                var source = CancellationManager.Source(FileName);

                var segment = statement.Segment;

                // switch to main thread to retrieve textual data
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(source.Token);

                if ((await getSqlContainerAsync(segment.Some(), source.Token))
                    .If(out var sqlContainer, out var anyException))
                {
                    // remove all markers for segment
                    MarkerPool.RemoveMarkers(this, segment);

                    // remove all non-conformances by segment
                    oldAnalysisData.SqlContainer.NonConformances.RemoveContained(segment);

                    if ((await getAnalysisDataStatementAsync(sqlContainer, segment, source.Token))
                        .If(out var analysisData, out anyException))
                    {
                        analysisData.RaiseEvent = true;

                        var elapsed = stopwatch.Elapsed;

                        var message = segment.LineDifference == 0
                            ? $"Updated statement at line {segment.Line} | {elapsed}"
                            : $"Updated statement from lines {segment.Line} through {segment.EndLine} | {elapsed}";

                        // merge statements
                        analysisData.Merge(oldAnalysisData);

                        events.RaiseMessageEvent(message,
                            analysisData.SqlContainer.NonConformances,
                            this);

                        // Stores the merged result so the next edit's statement lookup sees the
                        // updated statement.
                        analysisDataCache[FileName] = analysisData;
                    }
                    else
                    {
                        if (anyException.If(out var exception))
                        {
                            events.RaiseExceptionEvent(exception);
                        }
                    }
                }
                else
                {
                    if (anyException.If(out var exception))
                    {
                        events.RaiseExceptionEvent(exception);
                    }
                }
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Fire-and-forget: the task is not awaited, so failures surface only through the events
        /// raised inside.
        /// </summary>
        public void RefreshAnalysis() => Task.Run(refreshAnalysisAsync);

        public void UpdateVersion() => version = DateTime.Now;

        /// <summary>
        /// A new key object on each read, built from the current name and version. Callers capture
        /// it before work that may bump the version.
        /// </summary>
        public MarkerKey MarkerKey => new MarkerKey(FileName, version);

        /// <summary>
        /// Reads the whole buffer from start to end through EnvDTE on each access; the async
        /// callers switch to the UI thread before using it.
        /// </summary>
        public string Text
        {
            get
            {
                var editPoint = textDocument.StartPoint.CreateEditPoint();
                return editPoint.GetText(textDocument.EndPoint);
            }
        }

        public string FileName { get; set; }

        public event EventHandler<FileNameChangedArgs> FileNameChanged;

        public bool DialogShown { get; set; }

        public bool PauseAnalysis { get; set; }

        public event EventHandler<SqlSyntaxExceptionArgs> ExceptionRaised;
        public event EventHandler<ConfigurationFileArgs> ConfigurationFile;

        /// <summary>
        /// Asks the shell whether a document with this full file name is open; the hierarchy, item
        /// and frame outputs are discarded.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                var dte2 = (DTE2) Package.GetGlobalService(typeof(SDTE));
                var serviceProvider = new ServiceProvider((IOleServiceProvider) dte2);
                return VsShellUtilities.IsDocumentOpen(serviceProvider, FileName, Guid.Empty,
                    out var uiHierarchy, out var itemID, out var windowFrame);
            }
        }

        /// <summary>
        /// Only a FullStackException yields syntax errors, pulled from its inner MultiExceptions.
        /// Callers test that the inner exception is a MultiExceptions before calling.
        /// </summary>
        static IMaybe<SqlSyntaxException[]> extractSqlSyntaxExceptions(Exception exception)
        {
            if (exception is FullStackException fullStackException)
            {
                return fullStackException.InnerExceptionAs<MultiExceptions>().Exceptions<SqlSyntaxException>()
                    .ToArray().Some();
            }
            else
            {
                return none<SqlSyntaxException[]>();
            }
        }

        /// <summary>
        /// Wraps analyzeAsync with the status message and find animation. The finally block records
        /// AnalysisElapsed and stops the animation even when analysis throws.
        /// </summary>
        public async Task<ICompletion<AnalysisData>> AnalyzeAsync()
        {
            var elapsedTime = new ElapsedTime(true);
            SqlPackage.FindAnimation(true);
            events.RaiseMessageEvent(MESSAGE_ANALYZING, none<IDocument>());

            try
            {
                return await analyzeAsync();
            }
            finally
            {
                AnalysisElapsed = elapsedTime.Elapsed;
                SqlPackage.FindAnimation(false);
            }
        }

        /// <summary>
        /// The configuration is searched for from the file's directory and then applied to the
        /// whole current text.
        /// </summary>
        IResult<SqlContainer> getSqlContainer() =>
            from configuration in SqlConformanceConfiguration.Nearest((FolderName) Path.GetDirectoryName(FileName),
                new LocationProvider())
            from sqlContainer in SqlContainer.Create(Text, configuration, false)
            select sqlContainer;

        /// <summary>
        /// A segment limits parsing to that statement; none parses the whole text.
        /// </summary>
        async Task<ICompletion<AsyncSqlContainer>> getSqlContainerAsync(IMaybe<Segment> statementSegment,
            CancellationToken token) =>
            await (from configuration in SqlConformanceConfiguration.NearestAsync(
                    (FolderName) Path.GetDirectoryName(FileName), new LocationProvider(), token)
                from sqlContainer in AsyncSqlContainer.CreateAsync(Text, configuration, statementSegment, token, false)
                select sqlContainer);

        async Task<ICompletion<AsyncSqlContainer>> getSqlContainerAsync(Statement statement,
            CancellationToken token) =>
            await (from configuration in SqlConformanceConfiguration.NearestAsync(
                    (FolderName) Path.GetDirectoryName(FileName), new LocationProvider(), token)
                from sqlContainer in AsyncSqlContainer.CreatePartialAsync(statement, configuration, token)
                select sqlContainer);

        /// <summary>
        /// Any failing step fails the whole result: conformance check, marker set creation or
        /// marker creation.
        /// </summary>
        IResult<AnalysisData> getAnalysisData(SqlContainer sqlContainer) =>
            from statements in sqlContainer.CheckConformance()
            from nonConformanceMarkers in NonConformanceMarkers.Create(sqlContainer, this)
            from nonConformances in nonConformanceMarkers.CreateMarkers()
            select new AnalysisData(sqlContainer, this, nonConformanceMarkers, statements);

        IResult<AnalysisData> getAnalysisData() =>
            from sqlContainer in getSqlContainer()
            from analysisData in getAnalysisData(sqlContainer)
            select analysisData;

        async Task<ICompletion<AnalysisData>> getAnalysisDataAsync(AsyncSqlContainer sqlContainer,
            CancellationToken token) =>
            await (from statements in sqlContainer.CheckConformanceAsync(token)
                from nonConformanceMarkers in NonConformanceMarkers.CreateAsync(sqlContainer, this, token)
                from nonConformances in nonConformanceMarkers.CreateMarkersAsync(token)
                select new AnalysisData(sqlContainer, this, nonConformanceMarkers, statements));

        async Task<ICompletion<AnalysisData>> getAnalysisDataAsync(IMaybe<Segment> statementSegment,
            CancellationToken token) =>
            await (from sqlContainer in getSqlContainerAsync(statementSegment, token)
                from analysisData in getAnalysisDataAsync(sqlContainer, token)
                select analysisData);

        /// <summary>
        /// Checks just one statement and builds markers from the container's non-conformances. The
        /// single statement is wrapped in Statements so AnalysisData.Merge can combine it with the
        /// cached set.
        /// </summary>
        async Task<ICompletion<AnalysisData>> getAnalysisDataStatementAsync(AsyncSqlContainer sqlContainer,
            Segment statementSegment, CancellationToken token) =>
            await (from statement in sqlContainer.CheckStatementConformanceAsync(statementSegment, token)
                from nonConformanceMarkers in NonConformanceMarkers.CreateAsync(
                    sqlContainer.NonConformances, this, sqlContainer.Configuration,
                    token)
                from nonConformances in nonConformanceMarkers.CreateMarkersAsync(token)
                select new AnalysisData(sqlContainer, this, nonConformanceMarkers, new Statements(statement)));

        /// <summary>
        /// Full async analysis with rename handling. On success it caches the data and copies
        /// CheckLimit. On failure it drops the cache entry and tries to mark syntax errors in the
        /// editor.
        /// </summary>
        async Task<ICompletion<AnalysisData>> analyzeAsync()
        {
            MarkerPool.DeallocateMarkersForSqlDocument(this);
            UpdateVersion();

            // FileName still holds the old name here, so FileNameChanged carries old then new
            // before the field is overwritten. The old source is disposed and a new one created
            // under the new name.
            if (FileName != document.FullName)
            {
                CancellationManager.Dispose(FileName);
                CancellationManager.Create(document.FullName);
                analysisDataCache.Move(FileName, document.FullName);
                FileNameChanged?.Invoke(this, new FileNameChangedArgs(FileName, document.FullName));
            }

            FileName = document.FullName;
            // The source is taken after any rename, so a cancel made through the new name reaches
            // this run.
            var source = CancellationManager.Source(FileName);

            if ((await getAnalysisDataAsync(none<Segment>(), source.Token)).If(out var analysisData,
                out var anyException))
            {
                // While the configuration file is due to be shown, the analysed event is
                // suppressed for this run.
                analysisData.RaiseEvent = !configurationFileToBeShown;
                var configuration = analysisData.SqlContainer.Configuration;
                if (configurationFileToBeShown)
                {
                    ConfigurationFile?.Invoke(this,
                        new ConfigurationFileArgs(configuration.ConfigurationFile, configuration.FormattingOptionsFile));
                    configurationFileToBeShown = false;
                }

                analysisDataCache[FileName] = analysisData;
                CheckLimit = analysisData.CheckLimit;

                return analysisData.Completed();
            }

            // Removing the cache entry forces the next edit onto a full analysis instead of
            // merging into stale data.
            if (anyException.If(out var exception))
            {
                analysisDataCache.Remove(FileName);
                ExceptionSkipOnFocus = exception.Some();

                if (!(exception.InnerException is MultiExceptions))
                {
                    return interrupted<AnalysisData>(exception);
                }

                // Syntax errors are marked by re-parsing the text and marking each exception.
                // Success is reported as cancelled, so refreshAnalysisAsync raises neither the
                // analysed nor the exception event, and listeners get them through
                // ExceptionRaised.
                if (extractSqlSyntaxExceptions(exception).If(out var sqlSyntaxExceptions))
                {
                    var markersCompletion = await (from sqlContainer in getSqlContainerAsync(none<Segment>(), source.Token)
                        from asyncMarkers in NonConformanceMarkers.CreateAsync(sqlContainer, this,
                            source.Token)
                        from unit in asyncMarkers.MarkExceptionAsync(sqlSyntaxExceptions, source.Token)
                        select asyncMarkers);

                    if (markersCompletion.If(out _, out anyException))
                    {
                        ExceptionRaised?.Invoke(this, new SqlSyntaxExceptionArgs(sqlSyntaxExceptions, this));
                        return cancelled<AnalysisData>();
                    }

                    return interrupted<AnalysisData>(exception);
                }

                return interrupted<AnalysisData>(exception);
            }

            // Neither data nor an exception means the run was cancelled.
            return cancelled<AnalysisData>();
        }

        /// <summary>
        /// Synchronous form of analyzeAsync with the same rename handling and syntax-error marking.
        /// </summary>
        public IMatched<AnalysisData> Analyze()
        {
            MarkerPool.DeallocateMarkersForSqlDocument(this);
            UpdateVersion();

            if (FileName != document.FullName)
            {
                CancellationManager.Dispose(FileName);
                CancellationManager.Create(document.FullName);
                analysisDataCache.Move(FileName, document.FullName);
                FileNameChanged?.Invoke(this, new FileNameChangedArgs(FileName, document.FullName));
            }

            FileName = document.FullName;
            // Cleared before each run so it only ever holds the exception from the latest failed
            // analysis.
            ExceptionSkipOnFocus = none<Exception>();

            if (getAnalysisData().If(out var analysisData, out var exception))
            {
                analysisData.RaiseEvent = !configurationFileToBeShown;
                var configuration = analysisData.SqlContainer.Configuration;
                if (configurationFileToBeShown)
                {
                    ConfigurationFile?.Invoke(this,
                        new ConfigurationFileArgs(configuration.ConfigurationFile, configuration.FormattingOptionsFile));
                    configurationFileToBeShown = false;
                }

                analysisDataCache[FileName] = analysisData;
                CheckLimit = analysisData.CheckLimit;

                return analysisData.Matched();
            }
            else
            {
                ExceptionSkipOnFocus = exception.Some();

                if (!(exception.InnerException is MultiExceptions))
                {
                    return failedMatch<AnalysisData>(exception);
                }
                else
                {
                    if (extractSqlSyntaxExceptions(exception).If(out var sqlSyntaxExceptions))
                    {
                        var marked = from sqlContainer in getSqlContainer()
                            from markers in NonConformanceMarkers.Create(sqlContainer, this)
                            from unit in markers.MarkException(sqlSyntaxExceptions)
                            select unit;

                        if (marked.If(out _, out exception))
                        {
                            ExceptionRaised?.Invoke(this, new SqlSyntaxExceptionArgs(sqlSyntaxExceptions, this));
                            // Not matched means the syntax errors were marked and raised, not that
                            // analysis crashed.
                            return notMatched<AnalysisData>();
                        }
                        else
                        {
                            return failedMatch<AnalysisData>(exception);
                        }
                    }
                    else
                    {
                        return failedMatch<AnalysisData>(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early only when cached data exists with zero non-conformances. With no cache
        /// entry it goes on, and repairAnalysisDataAsync reports that analysis must finish first.
        /// </summary>
        public async Task RepairAnalysisDataAsync()
        {
            if (analysisDataCache.If(FileName, out var analysisData) && analysisData.NonConformancesCount == 0)
            {
                events.RaiseMessageEvent(MESSAGE_NOTHING_TO_REPAIR, none<IDocument>());
                return;
            }

            try
            {
                events.RaiseMessageEvent(MESSAGE_REPAIRING, none<IDocument>());
                SqlPackage.GeneralAnimation(true);
                // Paused so the text edits made by the repair don't each start an analysis.
                PauseAnalysis = true;

                if ((await repairAnalysisDataAsync()).If(out var elapsed, out var anyException))
                {
                    // PauseAnalysis is cleared before the refresh because refreshAnalysisAsync
                    // returns at once while paused. The finally block clears it again for the
                    // failure paths.
                    analysisDataCache.Remove(FileName);
                    RepairElapsed = elapsed;
                    PauseAnalysis = false;
                    await refreshAnalysisAsync();
                }
                else
                {
                    if (anyException.If(out var exception))
                    {
                        events.RaiseExceptionEvent(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                events.RaiseExceptionEvent(exception);
            }
            finally
            {
                PauseAnalysis = false;
                SqlPackage.GeneralAnimation(false);
            }
        }

        /// <summary>
        /// Captures the marker key before processing, frees the markers made under it afterwards
        /// and bumps the version. A cancelled or interrupted repair is reported here, yet the
        /// elapsed time is still returned as completed, so the caller refreshes in those cases too.
        /// </summary>
        async Task<ICompletion<TimeSpan>> repairAnalysisDataAsync()
        {
            var elapsedTime = new ElapsedTime(true);
            var source = CancellationManager.Source(FileName);

            if (!analysisDataCache.If(FileName, out var analysisData))
            {
                return MESSAGE_WAIT_FOR_ANALYSIS.Interrupted<TimeSpan>();
            }

            var markerKey = MarkerKey;
            var processed = await Repair.ProcessAsync(analysisData.SqlContainer, this, source.Token);
            MarkerPool.DeallocateMarkersForKey(markerKey);
            UpdateVersion();

            if (processed.IfCancelled())
            {
                events.RaiseMessageEvent(MESSAGE_REPAIR_CANCELLED, ((IDocument) this).Some());
            }
            else
            {
                if (processed.IfInterrupted(out var exception))
                {
                    events.RaiseExceptionEvent(exception);
                }
            }

            return elapsedTime.Elapsed.Completed();
        }

        /// <summary>
        /// Formats the whole text with the nearest configuration. The result replaces as many
        /// characters from the document start as the text read earlier had. Markers are freed and
        /// the version bumped whether or not formatting succeeds.
        /// </summary>
        public IResult<Unit> Format()
        {
            var sqlSource = Text;
            var markerKey = MarkerKey;
            var formatted =
                from configuration in SqlConformanceConfiguration.Nearest((FolderName) Path.GetDirectoryName(FileName),
                    new LocationProvider())
                from sqlContainer in SqlContainer.FormattedByCount(sqlSource, configuration, 3)
                select sqlContainer.SqlSource;
            MarkerPool.DeallocateMarkersForKey(markerKey);
            UpdateVersion();

            if (formatted.If(out var formattedSource, out var exception))
            {
                var editPoint = textDocument.StartPoint.CreateEditPoint();
                var length = sqlSource.Length;
                editPoint.ReplaceText(length, formattedSource, flags);
                return Unit.Success();
            }
            else
            {
                return failure<Unit>(exception);
            }
        }

        /// <summary>
        /// Shared by Dispose and the finalizer; it frees the file's cancellation source and the
        /// text-change listener.
        /// </summary>
        void dispose()
        {
            CancellationManager.Dispose(FileName);
            listener.Dispose();
        }

        public void Dispose()
        {
            dispose();
            GC.SuppressFinalize(this);
        }

        ~SqlDocument()
        {
            dispose();
        }

        /// <summary>
        /// Must run before any SetText, GetText or Update, since those work against this snapshot
        /// and a slicer holding no earlier edits.
        /// </summary>
        public void Reset()
        {
            slicer.Reset();
            currentText = Text;
        }

        /// <summary>
        /// Reads from the Reset snapshot, not the live buffer, so edits made through SetText are
        /// not visible here.
        /// </summary>
        public string GetText(Segment segment)
        {
            segment.Deconstruct(out int index, out int length, out _);
            return ActiveSlicer.GetText(currentText, index, length);
        }

        public void SetText(Segment segment, string text) => slicer.SetText(currentText, text, segment);

        public Task<ICompletion<Unit>> SetTextAsync(Segment segment, string text, CancellationToken token) =>
            runAsync(() => SetText(segment, text), token);

        /// <summary>
        /// Only queued; GetDeferredText hands pairs back in the order the queue returns them.
        /// </summary>
        public void SetDeferredText(Segment segment, string text) => queue.Enqueue(segment, text);

        public IMaybe<(Segment segment, string text)> GetDeferredText() => queue.Next();

        /// <summary>
        /// Rebuilds the text from the snapshot plus slicer edits and replaces currentText.Length
        /// characters from the start. The caret is restored to the same line and column numbers,
        /// which may now point at different text.
        /// </summary>
        public void Update()
        {
            var textSelection = textDocument.Selection;
            int line = textSelection.CurrentLine;
            int column = textSelection.CurrentColumn;
            var newText = slicer.ToString(currentText);
            var editPoint = textDocument.StartPoint.CreateEditPoint();
            editPoint.ReplaceText(currentText.Length, newText, flags);
            textDocument.Selection.MoveTo(line, column);
        }

        /// <summary>
        /// Same as Update, but the slicer applies its edits in its ordered form.
        /// </summary>
        public void UpdateOrdered()
        {
            var textSelection = textDocument.Selection;
            int line = textSelection.CurrentLine;
            int column = textSelection.CurrentColumn;
            var newText = slicer.ToStringOrdered(currentText);
            var editPoint = textDocument.StartPoint.CreateEditPoint();
            editPoint.ReplaceText(currentText.Length, newText, flags);
            textDocument.Selection.MoveTo(line, column);
        }

        /// <summary>
        /// An already-cancelled token raises the cancelled message without touching the UI thread.
        /// Otherwise Update runs after switching to it, as EnvDTE edits require.
        /// </summary>
        public async Task<ICompletion<Unit>> UpdateAsync(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                events.RaiseMessageEvent(MESSAGE_CANCELLED, ((IDocument) this).Some());

                return cancelled<Unit>();
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

            return await runAsync(Update, token);
        }

        public string GetText() => Text;

        /// <summary>
        /// The inverse of PauseAnalysis. Turning analysis on queues a full refresh, and the lock
        /// covers only the scheduling, not the refresh itself.
        /// </summary>
        public bool Analyzing
        {
            get => !PauseAnalysis;
            set
            {
                PauseAnalysis = !value;

                if (value)
                {
                    lock (textDocument)
                    {
                        Task.Run(refreshAnalysisAsync);
                    }
                }
            }
        }

        /// <summary>
        /// Places the edit by the segment's line and position, not its index, then replaces the
        /// segment's length of characters.
        /// </summary>
        public void UpdateText(string replacement, Segment segment)
        {
            var editPoint = textDocument.StartPoint.CreateEditPoint();
            segment.Deconstruct(out _, out int length, out int line, out int position);
            editPoint.MoveToLineAndOffset(line, position);
            editPoint.ReplaceText(length, replacement, flags);
        }

        /// <summary>
        /// Registers every segment with a fresh slicer and then applies the replacements in
        /// line-then-column order, each one as a separate buffer edit through UpdateText.
        /// </summary>
        public void UpdateAllTexts(string originalText, string replacementText, IEnumerable<Segment> segments)
        {
            var activeSlicer = new ActiveSlicer();
            foreach (var segment in segments)
            {
                activeSlicer.SetAsOriginalText(originalText, replacementText, segment);
            }

            foreach (var (_, text, segment) in activeSlicer.ReplacementsByLineThenColumn())
            {
                activeSlicer.Advance = true;
                UpdateText(text, segment);
            }
        }

        /// <summary>
        /// Needs cached analysis data, a caret segment and an object name found at it; if any is
        /// missing, only an error message is raised. A rename that fails without an exception
        /// raises nothing.
        /// </summary>
        public void RenameObject()
        {
            var editData = from analysisData in analysisDataCache.Map(FileName)
                from currentSegment in IdeProperties.CurrentSegment().Maybe()
                from foundObjectName in analysisData.SqlContainer.NonConformances
                    .FindObjectNameFromSegment(currentSegment)
                select (foundObjectName, analysisData.SqlContainer.NonConformances);

            if (editData.If(out var data))
            {
                var (foundObjectName, nonConformances) = data;
                using (var form = new RenameForm())
                {
                    form.SetObjectName(foundObjectName);
                    if (form.Rename().If(out var renamed, out var exception))
                    {
                        // The name is updated in the cached non-conformances before the renamed
                        // object rewrites the document text.
                        nonConformances.ReplaceObjectName(foundObjectName, renamed);
                        renamed.Replace(this);
                    }
                    else
                    {
                        if (exception.If(out var actualException))
                        {
                            events.RaiseExceptionEvent(actualException);
                        }
                    }
                }
            }
            else
            {
                events.RaiseExceptionMessageEvent("Couldn't retrieve object data.");
            }
        }

        /// <summary>
        /// Looks up a statement by the changed line span and keeps it only if its segment fully
        /// contains that span; otherwise it returns none.
        /// </summary>
        internal static IMaybe<Statement> statementBy(AnalysisData analysisData, TextLineChange textLineChange)
        {
            var segment = textLineChange.Segment();
            return analysisData.Statements.StatementBySegment(segment).Where(s => s.Segment.Contains(segment));
        }
    }
}
