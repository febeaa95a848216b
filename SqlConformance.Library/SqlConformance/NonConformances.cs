using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core.Monads;
using SqlConformance.Library.Names;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// The findings of one check, in text order.
    /// </summary>
    public class NonConformances : IEnumerable<NonConformance>
    {
        const string MESSAGE_NONE = "No non-conformances";

        readonly List<NonConformance> nonConformances;
        readonly TextLines lines;

        internal NonConformances(IEnumerable<NonConformance> nonConformances, TextLines lines)
        {
            this.nonConformances = nonConformances.ToList();
            this.lines = lines;
        }

        public int NonConformancesCount => nonConformances.Count;

        /// <summary>
        /// The first finding's message, or "No non-conformances" when there is none.
        /// </summary>
        public string FirstNonConformanceMessage =>
            nonConformances.Count > 0 ? nonConformances[0].Message : MESSAGE_NONE;

        /// <summary>
        /// Adds the other findings. Their indexes are taken again from their lines and columns in this
        /// text, since an edit inside one statement moves the indexes of all later text but not its
        /// lines.
        /// </summary>
        public void Merge(NonConformances other)
        {
            foreach (var nonConformance in other.nonConformances)
            {
                nonConformance.Segment = lines.Rebased(nonConformance.Segment);
                if (nonConformance.ObjectName.If(out var objectName))
                {
                    nonConformance.ObjectName = new ObjectName(objectName.Name,
                        objectName.Segments.Select(lines.Rebased)).Some();
                }

                nonConformances.Add(nonConformance);
            }

            var ordered = nonConformances.OrderBy(nc => nc.Segment.Line).ThenBy(nc => nc.Segment.Column).ToList();
            nonConformances.Clear();
            nonConformances.AddRange(ordered);
        }

        /// <summary>
        /// Removes the findings that lie inside the segment, e.g. those of a statement about to be
        /// checked again.
        /// </summary>
        public void RemoveContained(Segment segment) => nonConformances.RemoveAll(nc => segment.Contains(nc.Segment));

        /// <summary>
        /// The object name of the Naming finding that has an occurrence at the segment, e.g. the caret.
        /// </summary>
        public IMaybe<ObjectName> FindObjectNameFromSegment(Segment segment)
        {
            foreach (var nonConformance in nonConformances)
            {
                if (nonConformance.ObjectName.If(out var objectName) && objectName.Segments.Any(s => s.Contains(segment)))
                {
                    return objectName.Some();
                }
            }

            return none<ObjectName>();
        }

        /// <summary>
        /// Gives the findings about the object name the new name, at the places it will have once
        /// the renamed name replaced the old one in the text.
        /// </summary>
        public void ReplaceObjectName(ObjectName objectName, RenamedObjectName renamedObjectName)
        {
            var oldSegments = objectName.Segments.ToList();
            var renamed = objectName.RenamedTo(renamedObjectName.Name);
            var newSegments = renamed.Segments.ToList();

            foreach (var nonConformance in nonConformances)
            {
                if (nonConformance.ObjectName.If(out var name) &&
                    name.Name.Equals(objectName.Name, StringComparison.OrdinalIgnoreCase))
                {
                    nonConformance.ObjectName = renamed.Some();
                    var index = oldSegments.IndexOf(nonConformance.Segment);
                    if (index >= 0)
                    {
                        nonConformance.Segment = newSegments[index];
                    }
                }
            }
        }

        public IEnumerator<NonConformance> GetEnumerator() => nonConformances.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
