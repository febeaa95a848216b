using System;

namespace Core.Strings
{
    /// <summary>
    /// Extensions on text and numbers.
    /// </summary>
    public static class StringFunctions
    {
        /// <summary>
        /// True for empty (or null) text.
        /// </summary>
        public static bool IsEmpty(this string text) => string.IsNullOrEmpty(text);

        /// <summary>
        /// Parses the GUID, with or without braces.
        /// </summary>
        public static Guid ToGuid(this string text) => Guid.Parse(text);

        /// <summary>
        /// The number padded on the left to the width: 7.RightJustify(3, '0') is "007".
        /// </summary>
        public static string RightJustify(this int value, int width, char padding) => value.ToString().PadLeft(width, padding);
    }
}
