/*
 * Marks a span of a SQL editor buffer as a code-sense error and supplies its message as the hover
 * tip. Position handling and registration come from the base marker class, so this type only
 * supplies the marker type, the segment and the message text.
 */
using Core.Monads;
using Core.Strings;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlConformance.Library.SqlConformance;
using System.Diagnostics.CodeAnalysis;

namespace TSqlCop.Ssms.Markers
{
    public class CodeSenseErrorMarker : Marker
    {
        protected ListString message;

        public CodeSenseErrorMarker(string message, Segment segment)
        {
            // The message is held as a ListString with "; " as its separator, and the Message
            // property reads and writes it through that object.
            this.message = new ListString(message, "; ", true);
            Segment = segment;
        }

        public override int MarkerType => (int)MARKERTYPE.MARKER_CODESENSE_ERROR;

        public override Segment Segment { get; }

        [SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", 
            Justification = "The ListString object has just been created so not efficient to have a different, async method.")]
        public override string Message { get => message; set => message.Text = value; }

        public override int GetTipText(IVsTextMarker pMarker, string[] pbstrText = null)
        {
            // A null array makes the null-conditional comparison false, so nothing is written and
            // S_OK is still returned; only the first slot is filled.
            if (pbstrText?.Length > 0)
            {
                pbstrText[0] = message;
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Command callbacks report success without offering or running any command.
        /// </summary>
        public override int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf) => VSConstants.S_OK;

        public override int ExecMarkerCommand(IVsTextMarker pMarker, int iItem) => VSConstants.S_OK;
    }
}
