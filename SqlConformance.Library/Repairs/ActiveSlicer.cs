using System.Collections.Generic;
using System.Linq;
using System.Text;
using SqlConformance.Library.SqlConformance;

namespace SqlConformance.Library.Repairs
{
    /// <summary>
    /// Records replacements of segments of a text and applies them together.
    /// </summary>
    public class ActiveSlicer
    {
        readonly List<(string originalText, string text, Segment segment)> replacements =
            new List<(string, string, Segment)>();

        /// <summary>
        /// Set by the caller of ReplacementsByLineThenColumn once it applied the replacement it was
        /// given, so the later ones on that line move by its change in length.
        /// </summary>
        public bool Advance { get; set; }

        public void Reset()
        {
            replacements.Clear();
            Advance = false;
        }

        public static string GetText(string text, int index, int length) => text.Substring(index, length);

        /// <summary>
        /// Records the replacement of the segment of the current text with the text.
        /// </summary>
        public void SetText(string currentText, string text, Segment segment) =>
            replacements.Add((GetText(currentText, segment.Index, segment.Length), text, segment));

        /// <summary>
        /// Records the replacement of the original text, found at the segment, with the replacement.
        /// </summary>
        public void SetAsOriginalText(string originalText, string replacementText, Segment segment) =>
            replacements.Add((originalText, replacementText, segment));

        /// <summary>
        /// The current text with every replacement applied at its segment's place in it. Of
        /// replacements that overlap, the one that starts first is kept.
        /// </summary>
        public string ToString(string currentText)
        {
            var builder = new StringBuilder();
            var position = 0;

            foreach (var (_, text, segment) in replacements.OrderBy(r => r.segment.Index))
            {
                if (segment.Index >= position)
                {
                    builder.Append(currentText, position, segment.Index - position);
                    builder.Append(text);
                    position = segment.Index + segment.Length;
                }
            }

            builder.Append(currentText, position, currentText.Length - position);
            return builder.ToString();
        }

        /// <summary>
        /// The current text with the replacements applied one after another in the order they were
        /// recorded, each segment's index taken in the text as the earlier ones left it.
        /// </summary>
        public string ToStringOrdered(string currentText)
        {
            var text = currentText;
            foreach (var (_, replacement, segment) in replacements)
            {
                text = text.Substring(0, segment.Index) + replacement + text.Substring(segment.Index + segment.Length);
            }

            return text;
        }

        /// <summary>
        /// The replacements by line, then column. After the caller sets Advance, the replacements
        /// still to come move by the change in length of the one it applied: their index always, and
        /// their columns when on the same line.
        /// </summary>
        public IEnumerable<(string originalText, string text, Segment segment)> ReplacementsByLineThenColumn()
        {
            var indexShift = 0;
            var columnShift = 0;
            var lastLine = 0;
            Advance = false;

            foreach (var (originalText, text, segment) in replacements.OrderBy(r => r.segment.Line)
                .ThenBy(r => r.segment.Column).ToList())
            {
                if (segment.Line != lastLine)
                {
                    columnShift = 0;
                    lastLine = segment.Line;
                }

                var endColumn = segment.EndLine == segment.Line ? segment.EndColumn + columnShift : segment.EndColumn;
                var shifted = new Segment(segment.Index + indexShift, segment.Length, segment.Line,
                    segment.Column + columnShift, segment.EndLine, endColumn);

                yield return (originalText, text, shifted);

                if (Advance)
                {
                    Advance = false;
                    indexShift += text.Length - segment.Length;
                    columnShift += text.Length - segment.Length;
                }
            }
        }
    }
}
