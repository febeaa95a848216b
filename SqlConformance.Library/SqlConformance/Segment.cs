using System;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// A span of the script: a 0-based index and a length in the text, and its 1-based start and end
    /// line and column. The end column is the column just after the last character.
    /// </summary>
    public class Segment : IEquatable<Segment>
    {
        public Segment(int index, int length, int line, int column, int endLine, int endColumn)
        {
            Index = index;
            Length = length;
            Line = line;
            Column = column;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        public int Index { get; }

        public int Length { get; }

        public int Line { get; }

        public int Column { get; }

        public int EndLine { get; }

        public int EndColumn { get; }

        /// <summary>
        /// The number of lines the segment runs over after its first; 0 for a segment on one line.
        /// </summary>
        public int LineDifference => EndLine - Line;

        /// <summary>
        /// True when the other segment starts and ends within this one. Lines and columns are
        /// compared, not indexes, since edits and syntax errors carry no index.
        /// </summary>
        public bool Contains(Segment other) =>
            compare(Line, Column, other.Line, other.Column) <= 0 &&
            compare(other.EndLine, other.EndColumn, EndLine, EndColumn) <= 0;

        static int compare(int line, int column, int otherLine, int otherColumn) =>
            line == otherLine ? column.CompareTo(otherColumn) : line.CompareTo(otherLine);

        public void Deconstruct(out int index, out int length, out int line)
        {
            index = Index;
            length = Length;
            line = Line;
        }

        public void Deconstruct(out int index, out int length, out int line, out int column)
        {
            index = Index;
            length = Length;
            line = Line;
            column = Column;
        }

        public bool Equals(Segment other) =>
            other is object && Index == other.Index && Length == other.Length && Line == other.Line &&
            Column == other.Column && EndLine == other.EndLine && EndColumn == other.EndColumn;

        public override bool Equals(object obj) => obj is Segment other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Index;
                hash = hash * 397 ^ Length;
                hash = hash * 397 ^ Line;
                hash = hash * 397 ^ Column;
                hash = hash * 397 ^ EndLine;
                return hash * 397 ^ EndColumn;
            }
        }

        public override string ToString() =>
            $"line {Line}, column {Column} to line {EndLine}, column {EndColumn} (index {Index}, length {Length})";
    }
}
