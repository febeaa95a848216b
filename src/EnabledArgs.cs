/*
 * Event data carrying one enabled flag, set at construction.
 */
using System;

namespace TSqlCop.Ssms {
    public class EnabledArgs : EventArgs {
        public EnabledArgs(bool enabled) => Enabled = enabled;
        public bool Enabled { get; }
    }
}
