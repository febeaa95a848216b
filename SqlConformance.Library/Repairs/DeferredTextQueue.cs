using System.Collections.Generic;
using Core.Monads;
using SqlConformance.Library.SqlConformance;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.Repairs
{
    /// <summary>
    /// Edits kept for later, first in, first out.
    /// </summary>
    public class DeferredTextQueue
    {
        readonly Queue<(Segment, string)> queue = new Queue<(Segment, string)>();

        public void Enqueue(Segment segment, string text) => queue.Enqueue((segment, text));

        /// <summary>
        /// The oldest edit, taken from the queue; none when it is empty.
        /// </summary>
        public IMaybe<(Segment, string)> Next() => queue.Count > 0 ? queue.Dequeue().Some() : none<(Segment, string)>();
    }
}
