/*
 * Subscribes to a text buffer's line-change events through its COM connection point and raises
 * each OnChangeLineText call as a TextLineChange event. Dispose removes the subscription using the
 * stored cookie.
 */
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

namespace TSqlCop.Ssms
{
    public class TextLinesEventListener : IVsTextLinesEvents, IDisposable
    {
        public event EventHandler<TextChangeArgs> TextLineChange;

        private IConnectionPoint connectionPoint;
        private uint connectionCookie;

        public TextLinesEventListener(IVsTextLines buffer)
        {
            // A buffer that is not a connection point container gets no subscription, and the zero
            // cookie makes Dispose do nothing.
            if (buffer is IConnectionPointContainer container)
            {
                var textEventsGuid = typeof(IVsTextLinesEvents).GUID;

                container.FindConnectionPoint(ref textEventsGuid, out connectionPoint);
                connectionPoint.Advise(this, out connectionCookie);
            }
            else
            {
                connectionCookie = 0;
            }
        }

        // NO Action within this loop. OnBlah events are synchronous and need to return to allow
        // Visual Studio to serialize the changes
        public void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
        {
            // Subscribers run synchronously inside the buffer's callback, so handlers must return
            // quickly.
            TextLineChange?.Invoke(this, new TextChangeArgs(pTextLineChange, fLast));
        }

        public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
        {
        }

        public void Dispose()
        {
            if (connectionPoint != null && connectionCookie != 0)
            {
                connectionPoint.Unadvise(connectionCookie);
                // Resetting the cookie makes a second Dispose a no-op.
                connectionCookie = 0;
            }
        }
    }
}
