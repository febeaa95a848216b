using System.Collections.Generic;
using System.Linq;
using Core.Monads;
using SqlConformance.Library.SqlConformance;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlContainment
{
    /// <summary>
    /// The top-level statements of a checked script, in text order.
    /// </summary>
    public class Statements
    {
        readonly List<Statement> statements;

        public Statements(Statement statement) : this(new[] { statement })
        {
        }

        internal Statements(IEnumerable<Statement> statements)
        {
            this.statements = statements.ToList();
        }

        /// <summary>
        /// Adds the other statements, except those that start on the line of one of these: these
        /// are the newer, re-checked ones.
        /// </summary>
        public void Merge(Statements other)
        {
            var lines = new HashSet<int>(statements.Select(s => s.Segment.Line));
            statements.AddRange(other.statements.Where(s => !lines.Contains(s.Segment.Line)));

            var ordered = statements.OrderBy(s => s.Segment.Line).ThenBy(s => s.Segment.Column).ToList();
            statements.Clear();
            statements.AddRange(ordered);
        }

        /// <summary>
        /// The statement whose lines include the segment's first line; of several, the one containing
        /// the segment, else the first.
        /// </summary>
        public IMaybe<Statement> StatementBySegment(Segment segment)
        {
            var onLine = statements.Where(s => s.Segment.Line <= segment.Line && segment.Line <= s.Segment.EndLine).ToList();
            var statement = onLine.FirstOrDefault(s => s.Segment.Contains(segment)) ?? onLine.FirstOrDefault();
            return statement != null ? statement.Some() : none<Statement>();
        }
    }
}
