using System.IO;
using System.Linq;
using Core.Monads;
using static Core.Monads.AttemptFunctions;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// Reads files of lines "name = value"; blank lines and lines starting with # are skipped.
    /// </summary>
    internal static class SettingsFile
    {
        /// <summary>
        /// Each line with its name and value, trimmed; a line without "=" is its own name, with no
        /// value.
        /// </summary>
        public static IResult<(string line, string name, string value)[]> Read(string file) =>
            tryTo(() => File.ReadAllLines(file)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l =>
                {
                    var equals = l.IndexOf('=');
                    return equals < 0 ? (l, l, null) : (l, l.Substring(0, equals).Trim(), l.Substring(equals + 1).Trim());
                })
                .ToArray());
    }
}
