/*
 * Finds and loads the settings file that decides which checks run, how many findings are kept and
 * where formatting options live. Nearest walks from the given folder up through its parents, then
 * through the location provider's default folders, takes the first one holding
 * SqlConformance.config, and passes that path with the provider's dictionary folder to load. load
 * starts from the defaults and overrides them line by line, stopping at the first malformed line,
 * unknown setting, unknown check name or non-numeric limit. FormattingOptionsFile is worked out
 * anew on each read, relative to the configuration file's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Computers;
using Core.Monads;
using static Core.Applications.Async.AsyncFunctions;
using static Core.Monads.AttemptFunctions;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// The settings read from a SqlConformance.config file: lines "name = value" with the names
    /// checks (ConfigurationType names, separated by commas), checkLimit (0 for none) and
    /// formattingOptions (a file next to the configuration file). Blank lines and lines starting
    /// with # are skipped. A new instance has every check on and no limit.
    /// </summary>
    public class SqlConformanceConfiguration : IProvideSqlConformanceConfiguration
    {
        const string FILE_NAME = "SqlConformance.config";

        /// <summary>
        /// Stays empty unless a formattingOptions line was read; FormattingOptionsFile then fails
        /// instead of building a path.
        /// </summary>
        string formattingOptions = "";

        public IEnumerable<ConfigurationType> Checks { get; private set; } =
            (ConfigurationType[]) Enum.GetValues(typeof(ConfigurationType));

        /// <summary>
        /// SqlContainer only caps findings when this is above 0, so a negative value read from the
        /// file also keeps every finding.
        /// </summary>
        public int CheckLimit { get; private set; }

        public string DictionaryFolder { get; private set; } = "";

        /// <summary>
        /// FormattingOptionsFile resolves the options file against this file's folder, so it must
        /// be set before that property is read.
        /// </summary>
        public FileName ConfigurationFile { get; set; }

        public IResult<FileName> FormattingOptionsFile
        {
            get
            {
                if (formattingOptions.Length == 0)
                {
                    return $"{ConfigurationFile} names no formattingOptions file".Failure<FileName>();
                }

                // The value is joined to the configuration file's folder: "format.txt" beside
                // /work/SqlConformance.config becomes /work/format.txt; an absolute value replaces
                // the folder, as Path.Combine does.
                var file = Path.Combine(Path.GetDirectoryName(ConfigurationFile.FullPath), formattingOptions);
                // Existence is tested on every read, so creating or deleting the file later
                // changes the result.
                return File.Exists(file)
                    ? ((FileName) file).Success()
                    : $"Formatting options file {file} not found".Failure<FileName>();
            }
        }

        /// <summary>
        /// The configuration file in the folder or its nearest parent, else in the location
        /// provider's default folders in order; a failure naming the file when there is none. The
        /// dictionary folder comes from the location provider.
        /// </summary>
        public static IResult<SqlConformanceConfiguration> Nearest(FolderName folder, ILocationProvider locationProvider) =>
            from file in tryTo(() => candidateFolders(folder, locationProvider)
                .Select(f => Path.Combine(f, FILE_NAME))
                .FirstOrDefault(File.Exists) ?? "")
            from found in file.Length > 0 ? file.Success() : $"No {FILE_NAME} found for {folder}".Failure<string>()
            from configuration in load(found, locationProvider.DictionaryFolder)
            select configuration;

        public static Task<ICompletion<SqlConformanceConfiguration>> NearestAsync(FolderName folder,
            ILocationProvider locationProvider, CancellationToken token) =>
            runAsync(t => Nearest(folder, locationProvider).Completion(t), token);

        /// <summary>
        /// Lazy: yields the folder and each ancestor up to the root, then each default folder, so
        /// FirstOrDefault stops the walk at the first match. A null or empty folder goes straight
        /// to the defaults.
        /// </summary>
        static IEnumerable<string> candidateFolders(FolderName folder, ILocationProvider locationProvider)
        {
            var path = folder?.FullPath;
            if (!string.IsNullOrEmpty(path))
            {
                // DirectoryInfo.Parent is null at the root, which ends the loop.
                for (var directory = new DirectoryInfo(path); directory != null; directory = directory.Parent)
                {
                    yield return directory.FullName;
                }
            }

            foreach (var defaultFolder in locationProvider.DefaultConfigurationFolders)
            {
                yield return defaultFolder.FullPath;
            }
        }

        static IResult<SqlConformanceConfiguration> load(string file, string dictionaryFolder)
        {
            var configuration = new SqlConformanceConfiguration
            {
                ConfigurationFile = (FileName) file, DictionaryFolder = dictionaryFolder
            };

            // A missing or unreadable file fails the load with the read's exception.
            if (!SettingsFile.Read(file).If(out var settings, out var exception))
            {
                return failure<SqlConformanceConfiguration>(exception);
            }

            foreach (var (line, name, value) in settings)
            {
                // A line without "=" gets a null value; "checks =" instead gives an empty value
                // and is accepted.
                if (value == null)
                {
                    return $"'{line}' in {file} is not 'name = value'".Failure<SqlConformanceConfiguration>();
                }

                switch (name)
                {
                    // The list replaces the defaults rather than adding to them: "checks =
                    // KeywordCase" leaves only KeywordCase on, and "checks =" turns every check
                    // off. A later checks line replaces an earlier one.
                    case "checks":
                        var checks = new List<ConfigurationType>();
                        foreach (var check in value.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0))
                        {
                            // Matching declared names first refuses numeric text such as "1",
                            // which Enum.Parse alone would accept.
                            if (!Enum.GetNames(typeof(ConfigurationType)).Contains(check))
                            {
                                return $"Unknown check '{check}' in {file}".Failure<SqlConformanceConfiguration>();
                            }

                            checks.Add((ConfigurationType) Enum.Parse(typeof(ConfigurationType), check));
                        }

                        configuration.Checks = checks;
                        break;
                    case "checkLimit":
                        if (!int.TryParse(value, out var checkLimit))
                        {
                            return $"checkLimit '{value}' in {file} is not a number".Failure<SqlConformanceConfiguration>();
                        }

                        configuration.CheckLimit = checkLimit;
                        break;
                    case "formattingOptions":
                        // Stored as written; whether the file exists is only checked when
                        // FormattingOptionsFile is read.
                        configuration.formattingOptions = value;
                        break;
                    default:
                        // Any other name fails the whole load, so a misspelled setting is reported
                        // rather than ignored.
                        return $"Unknown setting '{name}' in {file}".Failure<SqlConformanceConfiguration>();
                }
            }

            return configuration.Success();
        }
    }
}
