using SqlConformance.Library.SqlConformance;

namespace SqlConformance.Library.SqlContainment
{
    /// <summary>
    /// A top-level statement of a checked script.
    /// </summary>
    public class Statement
    {
        internal Statement(Segment segment, string text)
        {
            Segment = segment;
            Text = text;
        }

        public Segment Segment { get; }

        /// <summary>
        /// The statement's own text.
        /// </summary>
        internal string Text { get; }
    }
}
