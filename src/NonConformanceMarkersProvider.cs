/*
 * Turns conformance results and SQL syntax errors into editor markers on a text buffer by asking
 * MarkerPool for one marker per item. The static factories build a provider either from a
 * SqlContainer's non-conformances and dictionary folder or from values passed in directly,
 * synchronously inside tryTo or on a thread-pool task. CreateMarkers needs non-conformances
 * supplied at construction, while MarkException and its async form work only from the syntax
 * exceptions passed to them. Each marking method stops at the first marker request that fails and
 * reports that failure as its result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Monads;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using TSqlCop.Ssms.Markers;
using static Core.Monads.AttemptFunctions;
using static Core.Monads.MonadFunctions;
using Unit = Core.Monads.Unit;

namespace TSqlCop.Ssms
{
    public class NonConformanceMarkersProvider
    {
        public static IResult<NonConformanceMarkersProvider> Create(SqlContainer sqlContainer, SqlDocument sqlDocument)
        {
            // tryTo turns any exception thrown while reading the container's properties or running
            // the constructor into a failure result instead of letting it escape.
            return tryTo(() => 
                new NonConformanceMarkersProvider(sqlContainer.NonConformances, sqlContainer.Configuration.DictionaryFolder, sqlDocument));
        }

        public static Task<ICompletion<NonConformanceMarkersProvider>> CreateAsync(SqlContainer sqlContainer, SqlDocument sqlDocument, CancellationToken token)
        {
            // Construction runs on a thread-pool task, and the same token goes to both Task.Run
            // and Completed.
            return Task.Run(() =>
                new NonConformanceMarkersProvider(sqlContainer.NonConformances, sqlContainer.Configuration.DictionaryFolder, sqlDocument).Completed(token), token);
        }

        public static Task<ICompletion<NonConformanceMarkersProvider>> CreateAsync(NonConformances nonConformances, string dictionaryFolder, SqlDocument sqlDocument, CancellationToken token)
        {
            return Task.Run(() =>
                new NonConformanceMarkersProvider(nonConformances, dictionaryFolder, sqlDocument).Completed(token), token);
        }

        #region Constructors
        /// <summary>
        /// All public constructors funnel here, and a missing non-conformance set is held as none
        /// rather than null, which CreateMarkers checks before marking.
        /// </summary>
        protected NonConformanceMarkersProvider(IMaybe<NonConformances> anyNonConformances, string dictionaryFolder, SqlDocument sqlDocument)
        {
            this.anyNonConformances = anyNonConformances;
            this.dictionaryFolder = dictionaryFolder;
            this.sqlDocument = sqlDocument;
            // The document itself is the IUpdateText handed to spell-check markers, so spelling
            // markers receive the same SqlDocument as both their source and their text updater.
            updateText = this.sqlDocument;
            Buffer = none<IVsTextLines>();
        }

        public IMaybe<IVsTextLines> Buffer { get; set; }

        public NonConformanceMarkersProvider(NonConformances nonConformances, string dictionaryFolder, SqlDocument sqlDocument) 
            : this(nonConformances.Some(), dictionaryFolder, sqlDocument)
        { }

        /// <summary>
        /// Without non-conformances, CreateMarkers always returns the not-initialized failure, but
        /// syntax exception marking still works.
        /// </summary>
        public NonConformanceMarkersProvider(string dictionaryFolder, SqlDocument sqlDocument)
            :this(none<NonConformances>(), dictionaryFolder, sqlDocument)
        {}
        #endregion

        public IResult<NonConformances> CreateMarkers(IVsTextLines buffer)
        {
            try
            {
                if (anyNonConformances.If(out var nonConformances))
                {
                        foreach (var nonConformance in nonConformances)
                        {
                            var message = nonConformance.Message;
                            var segment = nonConformance.Segment;

                            // create marker
                            IResult<Marker> anyMarker = nonConformance.Type == ConfigurationType.Spelling
                                ? MarkerPool.RequestSpellCheckMarker(sqlDocument, message, segment, dictionaryFolder, updateText, buffer)
                                : MarkerPool.RequestCodeSenseErrorMarker(sqlDocument, message, segment, buffer);

                            // The first failed request ends the loop and returns its exception,
                            // and markers already requested for earlier items are not removed
                            // here.
                            if (anyMarker.IfNot(out var ex))
                                return failure<NonConformances>(ex);
                        }

                    // On success the same set that was marked is handed back.
                    return nonConformances.Success<NonConformances>();
                }

                return "Non-conformances were not initialized".Failure<NonConformances>();
            }
            catch (Exception ex)
            {
                return failure<NonConformances>(ex);
            }
        }

        public IResult<Unit> MarkException(IVsTextLines buffer, SqlSyntaxException[] sqlSyntaxExceptions)
        {
            try
            {
                foreach (var sqlSyntaxException in sqlSyntaxExceptions)
                {
                    var line = sqlSyntaxException.Line;
                    var column = sqlSyntaxException.Column;
                    // Start and end are both the reported line and column, so the segment has zero
                    // width at the error position.
                    var segment = new Segment(0,0, line, column, line, column);

                    IResult<Marker> anyMarker = MarkerPool.RequestSyntaxExceptionMarker(sqlDocument, segment, sqlSyntaxException, buffer);

                    if (anyMarker.IfNot(out var ex))
                        return failure<Unit>(ex);
                }

                // An empty exception array reaches here directly and counts as success.
                return Unit.Success();
            }
            catch (Exception ex)
            {
                return failure<Unit>(ex);
            }
        }

        public async Task<ICompletion<Unit>> MarkExceptionAsync(IVsTextLines buffer, SqlSyntaxException[] sqlSyntaxExceptions, CancellationToken token)
        {
            try
            {
                foreach (var sqlSyntaxException in sqlSyntaxExceptions)
                {
                    var line = sqlSyntaxException.Line;
                    var column = sqlSyntaxException.Column;
                    var segment = new Segment(0, 0, line, column, line, column);

                    var anyMarker = await MarkerPool.RequestSyntaxExceptionMarkerAsync(sqlDocument, segment, sqlSyntaxException, buffer, token);

                    // A failed marker request ends the loop, and its result is converted with
                    // CancelledOnly rather than returned as a failure.
                    if (anyMarker.IfNot(out var ex))
                        return anyMarker.CancelledOnly<Unit>();
                }

                return Unit.Completed(token);
            }
            catch (Exception ex)
            {
                // Exceptions thrown in the loop come back as an interrupted completion rather than
                // being rethrown.
                return interrupted<Unit>(ex);
            }
        }

        protected IMaybe<NonConformances> anyNonConformances;
        protected string dictionaryFolder;
        protected SqlDocument sqlDocument;
        protected IUpdateText updateText;
    }
}
