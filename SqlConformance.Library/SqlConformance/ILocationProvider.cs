using System.Collections.Generic;
using Core.Computers;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// Supplied by the host: where to look for a configuration file when none is near the script,
    /// and the folder of the spelling dictionary.
    /// </summary>
    public interface ILocationProvider
    {
        IEnumerable<FolderName> DefaultConfigurationFolders { get; }

        string DictionaryFolder { get; }
    }
}
