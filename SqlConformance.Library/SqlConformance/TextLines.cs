using System;
using System.Collections.Generic;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// Where each line of a text starts, to turn indexes into 1-based lines and columns and back.
    /// </summary>
    internal class TextLines
    {
        readonly int textLength;
        readonly List<int> lineStarts = new List<int> { 0 };

        public TextLines(string text)
        {
            textLength = text.Length;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lineStarts.Add(i + 1);
                }
            }
        }

        public Segment Segment(int index, int length)
        {
            var (line, column) = position(index);
            var (endLine, endColumn) = position(index + length);
            return new Segment(index, length, line, column, endLine, endColumn);
        }

        /// <summary>
        /// The index of a 1-based line and column, kept within the text.
        /// </summary>
        public int Index(int line, int column)
        {
            var lineIndex = Math.Max(0, Math.Min(line, lineStarts.Count) - 1);
            return Math.Max(0, Math.Min(lineStarts[lineIndex] + column - 1, textLength));
        }

        /// <summary>
        /// The same segment with its index taken from its line and column in this text.
        /// </summary>
        public Segment Rebased(Segment segment) => new Segment(Index(segment.Line, segment.Column), segment.Length,
            segment.Line, segment.Column, segment.EndLine, segment.EndColumn);

        (int line, int column) position(int index)
        {
            var found = lineStarts.BinarySearch(index);
            var lineIndex = found >= 0 ? found : ~found - 1;
            return (lineIndex + 1, index - lineStarts[lineIndex] + 1);
        }
    }
}
