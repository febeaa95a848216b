// Stands in for Microsoft.VisualStudio.Shell.ErrorListProvider: a package's entries in the error
// list. Its entries are the plain list Tasks; the IDE reads every provider's from there.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public class ErrorListProvider
    {
        private readonly IServiceProvider provider;

        public ErrorListProvider(IServiceProvider provider)
        {
            this.provider = provider;
            lock (All)
            {
                All.Add(this);
            }
        }

        /// <summary>
        /// Every provider made, in order: what the IDE's error list shows.
        /// </summary>
        public static List<ErrorListProvider> All { get; } = new List<ErrorListProvider>();

        public List<Task> Tasks { get; } = new List<Task>();

        /// <summary>
        /// The stand-in's list is always current, so there is no redraw to hold back.
        /// </summary>
        public void SuspendRefresh()
        {
        }

        public void ResumeRefresh()
        {
        }

        /// <summary>
        /// The stand-in's error list is always shown.
        /// </summary>
        public void Show()
        {
        }

        /// <summary>
        /// Opens the task's document and puts the caret at task.Column on the line before task.Line,
        /// as the add-in's workaround for the SDK expects.
        /// </summary>
        public bool Navigate(Task task, Guid logicalView)
        {
            var openDocument = (IVsUIShellOpenDocument)provider.GetService(typeof(SVsUIShellOpenDocument));
            if (ErrorHandler.Failed(openDocument.OpenDocumentViaProject(task.Document, ref logicalView, out _, out _, out _, out var frame)) ||
                frame == null)
            {
                return false;
            }

            frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out var docData);
            var textManager = (IVsTextManager)provider.GetService(typeof(SVsTextManager));
            var line = Math.Max(task.Line - 1, 0);

            return textManager.NavigateToLineAndColumn((IVsTextBuffer)docData, ref logicalView, line, task.Column, line, task.Column) == VSConstants.S_OK;
        }
    }
}
