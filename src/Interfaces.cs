/*
 * Declares the contracts the add-in's parts share: a document known by its file name, an event
 * sink for analysis, repair, document lifecycle, exception and message notifications, a source of
 * the OLE menu command service, and a text updater that markers use to rewrite segments.
 * RenameStatus offers three states: NoData, Valid and Invalid.
 */
using EnvDTE;
using EnvDTE80;
using SqlConformance.Library.SpellChecking;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using Microsoft.VisualStudio.Shell;
using Core.Monads;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Core.Monads.MonadFunctions;

namespace TSqlCop.Ssms
{
    public interface IDocument
    {
        string FileName { get; }
    }

    public interface IEvents
    {
        /// <summary>
        /// The generic raiser lets any EventArgs subclass go through one method; the named raisers
        /// below cover the fixed event kinds.
        /// </summary>
        void RaiseEvent<TArgs>(EventHandler<TArgs> eventHandler, TArgs args) where TArgs : EventArgs;
        void RaiseSqlDocumentEvent(EventHandler<SqlDocumentArgs> eventHandler, SqlDocument sqlDocument);
        void RaiseAnalyzedEvent(AnalysisData analysisData, TimeSpan elapsed);
        /// <summary>
        /// The async variants match their synchronous ones but also take a cancellation token.
        /// </summary>
        Task RaiseAnalyzedEventAsync(AnalysisData analysisData, TimeSpan elapsed, CancellationToken token);
        void RaiseRepairedEvent(AnalysisData analysisData, TimeSpan elapsed);
        Task RaiseRepairedEventAsync(AnalysisData analysisData, TimeSpan elapsed, CancellationToken token);
        void RaiseClosingEvent(SqlDocument sqlDocument);
        void RaiseOpenedEvent(SqlDocument sqlDocument);
        void RaiseSavedEvent(SqlDocument sqlDocument);
        void RaiseActivatedEvent(SqlDocument sqlDocument);

        void RaiseExceptionEvent(Exception exception);
        void RaiseExceptionMessageEvent(string message);
        void RaiseMessageEvent(string message, IMaybe<IDocument> documentForClearingErrors);
        void RaiseMessageEvent(string message, NonConformances nonConformances, IDocument document);
    }

    public interface IProvidesOleMenuCommandService { OleMenuCommandService GetOleMenuCommandService(); }

    public interface IUpdateText
    {
        /// <summary>
        /// SpellCheckMarker turns this off while it rewrites a word's instances and back on
        /// afterwards, and also turns it on after learning a word.
        /// </summary>
        bool Analyzing { get; set; }
        void UpdateText(string replacement, Segment segment);
        /// <summary>
        /// Takes the original and replacement strings plus every segment to change;
        /// SpellCheckMarker passes the segments that SegmentsFromWordInstance returns for the
        /// misspelled word.
        /// </summary>
        void UpdateAllTexts(string originalText, string replacementText, IEnumerable<Segment> segments);
    }

    public enum RenameStatus
    {
        NoData,
        Valid,
        Invalid
    }
}
