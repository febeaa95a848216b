using System;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// One syntax error of the script, at its 1-based line and column.
    /// </summary>
    public class SqlSyntaxException : Exception
    {
        public SqlSyntaxException(int line, int column, string message) : base(message)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }
    }
}
