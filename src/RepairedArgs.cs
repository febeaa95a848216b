using System;

namespace TSqlCop.Ssms {
    public class RepairedArgs : EventArgs {
        /// <summary>
        /// Carries the time the repair took.
        /// </summary>
        public RepairedArgs(TimeSpan elapsed) => Elapsed = elapsed;
        public TimeSpan Elapsed { get; }
    }
}
