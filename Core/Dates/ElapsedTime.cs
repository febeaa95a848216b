using System;
using System.Diagnostics;

namespace Core.Dates
{
    /// <summary>
    /// Measures the time since it was started.
    /// </summary>
    public class ElapsedTime
    {
        private readonly Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Starts timing at once when start is true.
        /// </summary>
        public ElapsedTime(bool start)
        {
            if (start)
            {
                stopwatch.Start();
            }
        }

        /// <summary>
        /// The time since the start.
        /// </summary>
        public TimeSpan Elapsed => stopwatch.Elapsed;
    }
}
