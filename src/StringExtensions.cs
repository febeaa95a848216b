using Core.Strings;
using System;
using TSqlCop.Ssms;

namespace TSqlCop.Ssms
{
    public static class StringExtensions
    {
        /// <summary>
        /// Appends the index, right-justified and zero-padded, to the name unless the index is zero
        /// </summary>
        /// <param name="name"></param>
        /// <param name="index"></param>
        /// <param name="padding"></param>
        /// <returns></returns>
        public static string Version(this string name, int index, int padding = 3)
        {
            // An index of 0 returns the name unchanged. "Table".Version(7) yields "Table007".
            return index == 0 ? name
                : name + index.RightJustify(padding, '0');
        }
    }
}
