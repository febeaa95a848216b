// Part of the stand-in IDE: the editor. A TextBuffer is a document's text with its line markers and
// change listeners; an EditorDocument is one open document with its window, view and caret; an
// EditorPoint is a place in the text. Each answers, through ComProxy, the interop interfaces named
// in its StandsFor.
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace TSqlCop.Host
{
    [StandsFor(typeof(IVsTextLines), typeof(VsTextBuffer), typeof(IConnectionPointContainer), typeof(IConnectionPoint))]
    public class TextBuffer
    {
        private readonly object gate = new object();
        private readonly Dictionary<uint, IVsTextLinesEvents> sinks = new Dictionary<uint, IVsTextLinesEvents>();
        private readonly List<LineMarker> markers = new List<LineMarker>();
        private string text;
        private uint lastCookie;

        public TextBuffer(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get
            {
                lock (gate)
                {
                    return text;
                }
            }
        }

        /// <summary>
        /// The live markers, in text order.
        /// </summary>
        public LineMarker[] Markers
        {
            get
            {
                lock (gate)
                {
                    return markers.OrderBy(m => m.Start).ThenBy(m => m.Type).ToArray();
                }
            }
        }

        /// <summary>
        /// The offset of a zero-based line and index, kept inside the text.
        /// </summary>
        public int OffsetOf(int line, int index)
        {
            var current = Text;
            var offset = 0;
            for (var i = 0; i < line; i++)
            {
                var end = current.IndexOf('\n', offset);
                if (end < 0)
                {
                    return current.Length;
                }

                offset = end + 1;
            }

            var lineEnd = current.IndexOf('\n', offset);
            return Math.Min(offset + index, lineEnd < 0 ? current.Length : lineEnd);
        }

        /// <summary>
        /// The zero-based line and index of an offset.
        /// </summary>
        public (int line, int index) PositionOf(int offset)
        {
            var current = Text;
            offset = Math.Max(0, Math.Min(offset, current.Length));
            var line = 0;
            var lineStart = 0;
            for (var i = current.IndexOf('\n'); i >= 0 && i < offset; i = current.IndexOf('\n', i + 1))
            {
                line++;
                lineStart = i + 1;
            }

            return (line, offset - lineStart);
        }

        /// <summary>
        /// Replaces text as an edit in the editor does: markers after it move with the text, and
        /// every advised listener gets OnChangeLineText.
        /// </summary>
        public void Replace(int offset, int length, string newText)
        {
            TextLineChange change;
            IVsTextLinesEvents[] listeners;
            lock (gate)
            {
                length = Math.Min(length, text.Length - offset);
                var (startLine, startIndex) = PositionOf(offset);
                var (oldEndLine, oldEndIndex) = PositionOf(offset + length);
                text = text.Remove(offset, length).Insert(offset, newText);
                var (newEndLine, newEndIndex) = PositionOf(offset + newText.Length);
                foreach (var marker in markers)
                {
                    marker.Start = moved(marker.Start, offset, length, newText.Length);
                    marker.End = moved(marker.End, offset, length, newText.Length);
                }

                change = new TextLineChange
                {
                    iStartLine = startLine,
                    iStartIndex = startIndex,
                    iOldEndLine = oldEndLine,
                    iOldEndIndex = oldEndIndex,
                    iNewEndLine = newEndLine,
                    iNewEndIndex = newEndIndex
                };
                listeners = sinks.Values.ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.OnChangeLineText(new[] { change }, 1);
            }
        }

        private static int moved(int position, int offset, int length, int newLength) =>
            position >= offset + length ? position + newLength - length : Math.Min(position, offset + newLength);

        public int CreateLineMarker(int iMarkerType, int iStartLine, int iStartIndex, int iEndLine, int iEndIndex,
            IVsTextMarkerClient pClient, IVsTextLineMarker[] ppMarker)
        {
            var marker = new LineMarker(this, iMarkerType, OffsetOf(iStartLine, iStartIndex), OffsetOf(iEndLine, iEndIndex), pClient);
            lock (gate)
            {
                markers.Add(marker);
            }

            if (ppMarker != null)
            {
                ppMarker[0] = ComProxy.For<IVsTextLineMarker>(marker);
            }

            return 0;
        }

        public void Remove(LineMarker marker)
        {
            lock (gate)
            {
                markers.Remove(marker);
            }
        }

        public void FindConnectionPoint(ref Guid riid, out object ppCP)
        {
            ppCP = riid == typeof(IVsTextLinesEvents).GUID ? this : null;
        }

        public void Advise(object pUnkSink, out uint pdwCookie)
        {
            lock (gate)
            {
                pdwCookie = ++lastCookie;
                sinks[pdwCookie] = (IVsTextLinesEvents)pUnkSink;
            }
        }

        public void Unadvise(uint dwCookie)
        {
            lock (gate)
            {
                sinks.Remove(dwCookie);
            }
        }
    }

    /// <summary>
    /// A marker on a buffer's text; its client gives the tip and the context menu.
    /// </summary>
    [StandsFor(typeof(IVsTextLineMarker))]
    public class LineMarker
    {
        public LineMarker(TextBuffer buffer, int type, int start, int end, IVsTextMarkerClient client)
        {
            Buffer = buffer;
            Type = type;
            Start = start;
            End = end;
            Client = client;
        }

        public TextBuffer Buffer { get; }

        public int Type { get; }

        public int Start { get; set; }

        public int End { get; set; }

        public IVsTextMarkerClient Client { get; private set; }

        public int Invalidate()
        {
            Buffer.Remove(this);
            return 0;
        }

        public int UnadviseClient()
        {
            Client = null;
            return 0;
        }
    }

    /// <summary>
    /// One open document: the document, its text document, its window and window frame, its text
    /// view and the caret (the text selection).
    /// </summary>
    [StandsFor(typeof(Document), typeof(TextDocument), typeof(Window), typeof(IVsWindowFrame), typeof(IVsTextView), typeof(TextSelection))]
    public class EditorDocument
    {
        public EditorDocument(string fullName, string text)
        {
            FullName = fullName;
            Buffer = new TextBuffer(text);
        }

        public string FullName { get; set; }

        public TextBuffer Buffer { get; }

        public int CurrentLine { get; private set; } = 1;

        public int CurrentColumn { get; private set; } = 1;

        public object Document => this;

        public object Selection => this;

        public object StartPoint => new EditorPoint(Buffer, 0);

        public object EndPoint => new EditorPoint(Buffer, -1);

        public object TopPoint => new EditorPoint(Buffer, Buffer.OffsetOf(CurrentLine - 1, CurrentColumn - 1));

        /// <summary>
        /// BottomPoint is the same point as TopPoint, so the selection here is always empty and
        /// SegmentExtensions.Segment gives a length of zero for it. In Visual Studio, BottomPoint
        /// is the end of the selected text.
        /// </summary>
        public object BottomPoint => TopPoint;

        /// <summary>
        /// Any model kind gets this same object in this stub. EnvDTE's Document.Object gives the
        /// object for the kind that is named.
        /// </summary>
        public object Object(string modelKind) => this;

        /// <summary>
        /// The extend argument is ignored in this stub: the caret moves and nothing is ever
        /// selected. EnvDTE's TextSelection.MoveTo extends the selection when extend is true.
        /// </summary>
        public void MoveTo(int line, int column, bool extend)
        {
            var (bufferLine, index) = Buffer.PositionOf(Buffer.OffsetOf(line - 1, column - 1));
            CurrentLine = bufferLine + 1;
            CurrentColumn = index + 1;
        }

        public int GetBuffer(out object ppBuffer)
        {
            ppBuffer = Buffer;
            return 0;
        }

        public int GetProperty(int propid, out object pvar)
        {
            pvar = propid == (int)__VSFPROPID.VSFPROPID_DocData ? Buffer : null;
            return pvar == null ? -1 : 0;
        }
    }

    /// <summary>
    /// A place in a buffer's text; -1 stands for the end, wherever the end is.
    /// </summary>
    [StandsFor(typeof(EditPoint), typeof(TextPoint), typeof(VirtualPoint))]
    public class EditorPoint
    {
        private readonly TextBuffer buffer;
        private int offset;

        public EditorPoint(TextBuffer buffer, int offset)
        {
            this.buffer = buffer;
            this.offset = offset;
        }

        private int position => offset < 0 ? buffer.Text.Length : offset;

        public int Line => buffer.PositionOf(position).line + 1;

        public int LineCharOffset => buffer.PositionOf(position).index + 1;

        public int AbsoluteCharOffset => position + 1;

        public object CreateEditPoint() => new EditorPoint(buffer, offset);

        public void MoveToLineAndOffset(int line, int offset) => this.offset = buffer.OffsetOf(line - 1, offset - 1);

        public string GetText(object pointOrCount)
        {
            var (start, length) = span(pointOrCount);
            return buffer.Text.Substring(start, length);
        }

        /// <summary>
        /// The flags argument is ignored in this stub, so none of EnvDTE's ReplaceText options
        /// (formatting, newline handling, keeping markers) is applied. Markers move only as
        /// TextBuffer.Replace moves them.
        /// </summary>
        public void ReplaceText(object pointOrCount, string text, int flags)
        {
            var (start, length) = span(pointOrCount);
            buffer.Replace(start, length, text);
        }

        private (int start, int length) span(object pointOrCount)
        {
            var end = pointOrCount is EditorPoint point ? point.position : position + Convert.ToInt32(pointOrCount);
            end = Math.Min(end, buffer.Text.Length);
            return (Math.Min(position, end), Math.Abs(end - position));
        }
    }
}
