using EnvDTE;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library.SqlConformance;

namespace TSqlCop.Ssms
{
    public static class SegmentExtensions
    {
        /// <summary>
        /// The selection, or the caret when nothing is selected, as a one-based segment.
        /// </summary>
        public static Segment Segment(this TextSelection selection)
        {
            var top = selection.TopPoint;
            var bottom = selection.BottomPoint;

            return new Segment(top.AbsoluteCharOffset - 1, bottom.AbsoluteCharOffset - top.AbsoluteCharOffset,
                top.Line, top.LineCharOffset, bottom.Line, bottom.LineCharOffset);
        }

        /// <summary>
        /// The changed text from its zero-based start to its new end, as a one-based segment. A line
        /// change carries no offset into the text, so the index is zero.
        /// </summary>
        public static Segment Segment(this TextLineChange textLineChange)
        {
            return new Segment(0, 0, textLineChange.iStartLine + 1, textLineChange.iStartIndex + 1,
                textLineChange.iNewEndLine + 1, textLineChange.iNewEndIndex + 1);
        }
    }
}
