using System;

namespace TSqlCop.Ssms {
    public class ExceptionArgs : EventArgs {
        /// <summary>
        /// Carries the exception whose message is shown on the status bar.
        /// </summary>
        public ExceptionArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
    }
}
