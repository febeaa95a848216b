using System;
using Core.Objects;

namespace TSqlCop.Ssms.Markers
{
    /// <summary>
    /// Used as the base key for identifying and positioning non-conformance errors in the editor
    /// </summary>
    public class MarkerKey : EquatableBase
    {
        /// <summary>
        /// FileName and Version are both marked Equatable, so the same file with a different
        /// Version gives a different key.
        /// </summary>
        public MarkerKey(string fileName, DateTime version)
        {
            FileName = fileName;
            Version = version;
        }

        [Equatable]
        public string FileName { get; }

        [Equatable]
        public DateTime Version { get; }
    }
}
