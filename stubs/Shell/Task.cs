// Stands in for Microsoft.VisualStudio.Shell.Task, ErrorTask, TaskCategory and TaskErrorCategory
// (the SDK 15 names): the entries of the error list.
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public enum TaskCategory
    {
        BuildCompile = 10
    }

    public enum TaskErrorCategory
    {
        Error,
        Warning,
        Message
    }

    public class Task
    {
        public string Text { get; set; }

        public string Document { get; set; }

        /// <summary>
        /// Zero-based, as are Column; the error list shows both plus one.
        /// </summary>
        public int Line { get; set; }

        public int Column { get; set; }

        public TaskCategory Category { get; set; }

        public IVsHierarchy HierarchyItem { get; set; }

        public event EventHandler Navigate;

        /// <summary>
        /// Called by the error list when the entry is double-clicked (IVsTaskItem.NavigateTo).
        /// </summary>
        public int NavigateTo()
        {
            Navigate?.Invoke(this, EventArgs.Empty);
            return VSConstants.S_OK;
        }
    }

    public class ErrorTask : Task
    {
        public TaskErrorCategory ErrorCategory { get; set; }
    }
}
