using System.Collections.Generic;
using System.Linq;
using SqlConformance.Library.Repairs;
using SqlConformance.Library.SqlConformance;

namespace SqlConformance.Library.Names
{
    /// <summary>
    /// A name given by a CREATE statement and the place of every identifier in the script with that
    /// name, in text order.
    /// </summary>
    public class ObjectName
    {
        public ObjectName(string name, IEnumerable<Segment> segments)
        {
            Name = name;
            Segments = segments.ToArray();
        }

        public string Name { get; }

        public IEnumerable<Segment> Segments { get; }

        /// <summary>
        /// Writes the name at every segment through the target, in one update.
        /// </summary>
        public void Replace(IRepairTarget target)
        {
            target.Reset();
            foreach (var segment in Segments)
            {
                target.SetText(segment, Name);
            }

            target.Update();
        }

        /// <summary>
        /// The new name at the places it has once it replaced this name everywhere: each later
        /// occurrence moves by the change in length of those before it.
        /// </summary>
        internal ObjectName RenamedTo(string newName)
        {
            var segments = new List<Segment>();
            var indexShift = 0;
            var columnShift = 0;
            var lastLine = 0;

            foreach (var segment in Segments)
            {
                if (segment.Line != lastLine)
                {
                    columnShift = 0;
                    lastLine = segment.Line;
                }

                var column = segment.Column + columnShift;
                segments.Add(new Segment(segment.Index + indexShift, newName.Length, segment.Line, column,
                    segment.Line, column + newName.Length));
                indexShift += newName.Length - segment.Length;
                columnShift += newName.Length - segment.Length;
            }

            return new ObjectName(newName, segments);
        }
    }
}
