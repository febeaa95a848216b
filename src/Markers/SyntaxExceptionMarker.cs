/*
 * Marks a parse error at the line and column a SqlSyntaxException reports, shows the exception's
 * message as the tip text and offers no menu commands.
 */
using SqlConformance.Library.SpellChecking;
using SqlConformance.Library.SqlContainment;
using SqlConformance.Library.SqlConformance;
using Microsoft.VisualStudio;
using Core.Collections;
using Core.Strings;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows.Forms;

namespace TSqlCop.Ssms.Markers
{
    public class SyntaxExceptionMarker : Marker
    {
        protected int line;
        protected int column;
        protected ListString message;

        public SyntaxExceptionMarker(SqlSyntaxException sqlSyntaxException)
        {
            line = sqlSyntaxException.Line;
            column = sqlSyntaxException.Column;
            // The segment is built from the exception's line and column, each given twice, and is
            // fixed at construction.
            Segment = new Segment(0, 0, line, column, line, column);
            message = new ListString(sqlSyntaxException.Message, "; ", true);
        }

        public override int MarkerType => (int)MARKERTYPE.MARKER_SYNTAXERROR;
        public override Segment Segment { get; }

        public override string Message
        {
            get => message;
            set => message.Text = value;
        }

        /// <summary>
        /// As in SpellCheckMarker, the tip is written only into a non-empty array.
        /// </summary>
        public override int GetTipText(IVsTextMarker pMarker, string[] pbstrText = null)
        {
            if (pbstrText?.Length > 0)
                pbstrText[0] = message;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// There are no marker commands: both methods return S_OK without writing anything.
        /// </summary>
        public override int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf) => VSConstants.S_OK;
        public override int ExecMarkerCommand(IVsTextMarker pMarker, int iItem) => VSConstants.S_OK;
    }
}
