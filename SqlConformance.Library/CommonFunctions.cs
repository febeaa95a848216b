using System;
using System.Collections.Generic;
using System.IO;
using Core.Computers;

namespace SqlConformance.Library
{
    /// <summary>
    /// Functions shared by the library and its hosts.
    /// </summary>
    public static class CommonFunctions
    {
        /// <summary>
        /// The folders searched for the configuration file when none is found near the script: the
        /// user's application data folder SqlConformance, then the folder of this assembly, where the
        /// shipped default configuration is. The assembly's folder is where it was loaded from, not
        /// that of a shadow copy.
        /// </summary>
        public static IEnumerable<FolderName> defaultFolderNames() => new[]
        {
            (FolderName) Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SqlConformance"),
            (FolderName) Path.GetDirectoryName(new Uri(typeof(CommonFunctions).Assembly.CodeBase).LocalPath)
        };
    }
}
