using System;

namespace TSqlCop.Ssms {
    public class SqlDocumentArgs : EventArgs {
        /// <summary>
        /// Carries the document for the Closing, Opened, Saved and Activated events.
        /// </summary>
        public SqlDocumentArgs(SqlDocument sqlDocument) => SqlDocument = sqlDocument;
        public SqlDocument SqlDocument { get; }
    }
}
