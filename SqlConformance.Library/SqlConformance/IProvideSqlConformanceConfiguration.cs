using System.Collections.Generic;
using Core.Computers;
using Core.Monads;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// The settings a check or a format runs with.
    /// </summary>
    public interface IProvideSqlConformanceConfiguration
    {
        /// <summary>
        /// The checks that run.
        /// </summary>
        IEnumerable<ConfigurationType> Checks { get; }

        /// <summary>
        /// The most findings a check reports; 0 or below for no limit.
        /// </summary>
        int CheckLimit { get; }

        string DictionaryFolder { get; }

        FileName ConfigurationFile { get; }

        /// <summary>
        /// A failure when the configuration names no formatting options file or the file is missing.
        /// </summary>
        IResult<FileName> FormattingOptionsFile { get; }
    }
}
