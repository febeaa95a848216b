/*
 * Supplies the default configuration folders and, as the dictionary folder, the extension
 * directory that IdeProperties chooses for the current host.
 */
using Core.Computers;
using Core.Monads;
using SqlConformance.Library.SqlConformance;
using System.Collections.Generic;
using static SqlConformance.Library.CommonFunctions;

namespace TSqlCop.Ssms {
	public class LocationProvider : ILocationProvider {
		public IEnumerable<FolderName> DefaultConfigurationFolders => defaultFolderNames();
		public string DictionaryFolder => IdeProperties.ExtensionDirectory.Required(".");
	}
}
