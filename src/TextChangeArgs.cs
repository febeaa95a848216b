/*
 * Carries the arguments of one OnChangeLineText callback, the changed line ranges and the
 * last-change flag, to TextLineChange subscribers.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace TSqlCop.Ssms
{
    public class TextChangeArgs
    {
        public TextChangeArgs(
            TextLineChange[] textLineChanges, int last)
        {
            TextLineChanges = textLineChanges;
            Last = last;
        }

        public TextLineChange[] TextLineChanges { get; }

        public int Last { get; }
    }
}
