using System;
using System.Collections.Generic;

namespace Core.Dates
{
    /// <summary>
    /// Readable durations.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// The duration in words, largest unit first, such as "1 minute 2 seconds 30 milliseconds";
        /// milliseconds only when asked for.
        /// </summary>
        public static string ToLongString(this TimeSpan span, bool includeMilliseconds)
        {
            var parts = new List<string>();
            addPart(parts, span.Days, "day");
            addPart(parts, span.Hours, "hour");
            addPart(parts, span.Minutes, "minute");
            addPart(parts, span.Seconds, "second");
            if (includeMilliseconds)
            {
                addPart(parts, span.Milliseconds, "millisecond");
            }

            return parts.Count == 0 ? (includeMilliseconds ? "0 milliseconds" : "0 seconds") : string.Join(" ", parts);
        }

        private static void addPart(List<string> parts, int count, string unit)
        {
            if (count != 0)
            {
                parts.Add(count == 1 ? $"1 {unit}" : $"{count} {unit}s");
            }
        }
    }
}
