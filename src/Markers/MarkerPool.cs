/*
 * Keeps one shared table of editor markers, keyed first by a document's MarkerKey and then by
 * Segment, so each segment of a document holds at most one marker. A request method either creates
 * a marker through a factory or reuses the one already on that segment, refreshing its message and
 * invalidating it, and then registers the marker with the text buffer. The removal methods
 * invalidate markers as they drop them. Every read or write of the table happens under one static
 * lock. The async path also takes a lock tied to its cancellation token first.
 */
using System;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using Core.Strings;
using System.Linq;
using Core.Monads;
using Core.Collections;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SqlConformance.Library.SpellChecking;
using static Core.Monads.MonadFunctions;
using static Core.Applications.Async.AsyncFunctions;
using Core.Applications.Async;
using System.Threading;
using System.Threading.Tasks;

namespace TSqlCop.Ssms.Markers
{
    public static class MarkerPool
    {
        /// <summary>
        /// Outer key is the document's MarkerKey and inner key the marker's segment; an inner table
        /// exists only while its document has markers.
        /// </summary>
        private static readonly Hash<MarkerKey, Hash<Segment, Marker>> markers =
            new Hash<MarkerKey, Hash<Segment, Marker>>();

        /// <summary>
        /// Guards both levels of the table for the synchronous, async and removal paths alike.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// tryTo turns an exception thrown inside, including one from the factory, into a failed
        /// result, and Required turns an empty Maybe into a failure carrying the given text.
        /// </summary>
        private static IResult<Marker> allocateMarker(SqlDocument sqlDocument, Segment segment, Func<Marker> func, string message) =>
            Core.Monads.AttemptFunctions.tryTo(() =>
            {
                lock (locker)
                {
                    return addMarker(func, sqlDocument, segment, message)
                        .Required($"Marker for {segment} couldn't be created");
                }
            });

        private static IMaybe<Marker> addMarker(Func<Marker> func, SqlDocument sqlDocument,
            Segment segment, string message)
        {
            // Three cases: the segment already has a marker, the document has a table but not this
            // segment, or the document has no table yet.
            if (markers.If(sqlDocument.MarkerKey, out var segmentMarkers, null))
            {
                // The factory is not called here, so a request on an occupied segment returns the
                // marker already there, whatever its type, with only its message replaced.
                if (segmentMarkers.If(segment, out var marker, null))
                {
                    marker.Message = message;
                    marker.Invalidate();
                    return marker.Some();
                }
                else
                {
                    var newMarker = func();
                    segmentMarkers[segment] = newMarker;
                    return newMarker.Some();
                }
            }
            else
            {
                var newMarker = func();
                // The first marker for a document creates that document's inner table.
                markers[sqlDocument.MarkerKey] = new Hash<Segment, Marker> { [segment] = newMarker };
                return newMarker.Some();
            }
        }

        /// <summary>
        /// Shares addMarker with the synchronous path; Completion wraps the Maybe into the async
        /// result type.
        /// </summary>
        private static async Task<ICompletion<Marker>> allocateMarkerAsync(SqlDocument sqlDocument,
            Segment segment, Func<Marker> func, string message, CancellationToken token)
        {
            // Takes the lock tied to the token, then the static locker used by the synchronous path,
            // so the two paths exclude each other.
            using (await token.asyncLock())
                lock (locker)
                    return addMarker(func, sqlDocument, segment, message).Completion();
        }

        /// <summary>
        /// Acts only on an exact segment key; if the document or segment is absent, nothing
        /// happens.
        /// </summary>
        public static void RemoveMarker(SqlDocument sqlDocument, Segment segment)
        {
            lock (locker)
            {
                if (markers.If(sqlDocument.MarkerKey, out var segmentMarkers,
                    null) && segmentMarkers.If(segment, out var marker, null))
                {
                    segmentMarkers.Remove(segment);
                    marker.Invalidate();
                }
            }
        }

        /// <summary>
        /// Removes every marker whose segment the given segment contains, not just an exact match.
        /// </summary>
        public static void RemoveMarkers(SqlDocument sqlDocument, Segment segment)
        {
            var key = sqlDocument.MarkerKey;
            lock (locker)
            {
                if (markers.If(key, out var segmentMarkers, null))
                {
                    // ToArray takes a snapshot of the matching keys so the inner table isn't
                    // changed while its keys are being enumerated.
                    var keysToRemove = segmentMarkers.Keys.Where(segment.Contains).ToArray();
                    foreach (var keyToRemove in keysToRemove)
                    {
                        segmentMarkers[keyToRemove].Invalidate();
                        segmentMarkers.Remove(keyToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the synchronous RemoveMarker through runAsync, so it takes only the static lock,
        /// not the token-bound one.
        /// </summary>
        public static async Task<ICompletion<Unit>> RemoveMarkerAsync(SqlDocument sqlDocument,
            Segment segment, CancellationToken token) =>
            await runAsync(() => RemoveMarker(sqlDocument, segment), token);

        /// <summary>
        /// SelectMany registers the allocated marker with the buffer and keeps the marker itself as
        /// the result, discarding what registration returns; a failed registration makes the whole
        /// result a failure.
        /// </summary>
        public static IResult<Marker> RequestCodeSenseErrorMarker(
            SqlDocument sqlDocument, string message, Segment segment, IVsTextLines buffer) =>
            allocateMarker(sqlDocument, segment, () => new CodeSenseErrorMarker(message, segment), message)
                .SelectMany(marker => marker.Register(buffer), (marker, _) => marker);

        public static async Task<ICompletion<Marker>> RequestCodeSenseErrorMarkerAsync(
            SqlDocument sqlDocument, string message, Segment segment, IVsTextLines buffer, CancellationToken token) =>
            await allocateMarkerAsync(sqlDocument, segment, () => new CodeSenseErrorMarker(message, segment), message, token)
                   .SelectMany(async marker => await marker.RegisterAsync(buffer, token), (marker, _) => marker);

        /// <summary>
        /// The misspelled word serves both as the marker's message and as the text written into a
        /// reused marker.
        /// </summary>
        public static IResult<Marker> RequestSpellCheckMarker(
            SqlDocument sqlDocument, string misspelledWord, Segment segment,
            string dictionaryFolder, IUpdateText updateText, IVsTextLines buffer) =>
            allocateMarker(
                sqlDocument, segment, () => new SpellCheckMarker(misspelledWord, segment, dictionaryFolder, updateText), misspelledWord)
            .SelectMany(marker => marker.Register(buffer), (marker, _) => marker);

        public static async Task<ICompletion<Marker>> RequestSpellCheckMarkerAsync(SqlDocument sqlDocument,
            string misspelledWord, Segment segment, string dictionaryFolder,
            IUpdateText updateText, IVsTextLines buffer, CancellationToken token) =>
            await allocateMarkerAsync(
                sqlDocument, segment, () => new SpellCheckMarker(misspelledWord, segment, dictionaryFolder, updateText), misspelledWord, token)
                .SelectMany(async marker => await marker.RegisterAsync(buffer, token), (marker, _) => marker);

        /// <summary>
        /// The segment passed here is the pool key, while SyntaxExceptionMarker computes its own
        /// Segment from the exception's line and column.
        /// </summary>
        public static IResult<Marker> RequestSyntaxExceptionMarker(
            SqlDocument sqlDocument, Segment segment, SqlSyntaxException sqlSyntaxException, IVsTextLines buffer) =>
            allocateMarker(sqlDocument, segment, () => new SyntaxExceptionMarker(sqlSyntaxException), sqlSyntaxException.Message)
            .SelectMany(marker => marker.Register(buffer), (marker, _) => marker);

        public static async Task<ICompletion<Marker>> RequestSyntaxExceptionMarkerAsync(SqlDocument sqlDocument,
            Segment segment, SqlSyntaxException sqlSyntaxException, IVsTextLines buffer, CancellationToken token) =>
            await allocateMarkerAsync(
                sqlDocument, segment, () => new SyntaxExceptionMarker(sqlSyntaxException), sqlSyntaxException.Message, token)
                .SelectMany(async marker => await marker.RegisterAsync(buffer, token), (marker, _) => marker);

        public static IResult<Unit> DeallocateMarkersForSqlDocument(SqlDocument sqlDocument) =>
            DeallocateMarkersForKey(sqlDocument.MarkerKey);

        /// <summary>
        /// Invalidates each marker of the key, then empties and removes its inner table; a key with
        /// no markers still yields success, and any exception becomes a failed result.
        /// </summary>
        public static IResult<Unit> DeallocateMarkersForKey(MarkerKey key)
        {
            try
            {
                lock (locker)
                {
                    if (markers.If(key, out var segmentMarkers, null))
                    {
                        foreach (var marker in segmentMarkers.Values)
                        {
                            marker.Invalidate();
                        }

                        segmentMarkers.Clear();
                        markers.Remove(key);
                    }
                }
            }
            catch (Exception e)
            {
                return failure<Unit>(e);
            }

            return Unit.Success();
        }
    }
}
