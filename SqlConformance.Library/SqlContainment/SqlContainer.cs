using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Core.Exceptions;
using Core.Monads;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlConformance.Library.SpellChecking;
using SqlConformance.Library.SqlConformance;
using static Core.Monads.AttemptFunctions;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlContainment
{
    /// <summary>
    /// A script and the configuration it is checked with. Creating one never parses; checking parses
    /// the script and runs the configured checks.
    /// </summary>
    public class SqlContainer
    {
        protected SqlContainer(string sqlSource, IProvideSqlConformanceConfiguration configuration)
        {
            SqlSource = sqlSource;
            Configuration = configuration;
            NonConformances = new NonConformances(Enumerable.Empty<NonConformance>(), new TextLines(sqlSource));
        }

        /// <summary>
        /// Succeeds on any text, with no findings yet; with checkNow the script is checked at once and
        /// a failed check fails the creation.
        /// </summary>
        public static IResult<SqlContainer> Create(string sqlSource, IProvideSqlConformanceConfiguration configuration,
            bool checkNow)
        {
            var sqlContainer = new SqlContainer(sqlSource, configuration);
            return checkNow ? sqlContainer.CheckConformance().Map(_ => sqlContainer) : sqlContainer.Success();
        }

        /// <summary>
        /// The script formatted by ScriptDom's generator, with the options of the configuration's
        /// formatting options file when there is one, parsed and generated again until it stops
        /// changing, at most count times. Fails on a syntax error as CheckConformance does.
        /// </summary>
        public static IResult<SqlContainer> FormattedByCount(string sqlSource,
            IProvideSqlConformanceConfiguration configuration, int count) =>
            from options in generatorOptions(configuration)
            from formatted in formattedByCount(sqlSource, options, count)
            select new SqlContainer(formatted, configuration);

        public string SqlSource { get; }

        public IProvideSqlConformanceConfiguration Configuration { get; }

        /// <summary>
        /// The findings of the last check; empty before the first.
        /// </summary>
        public NonConformances NonConformances { get; private set; }

        /// <summary>
        /// Runs the configured checks on the whole script and returns its top-level statements. Syntax
        /// errors fail it with a FullStackException whose inner exception is a MultiExceptions of
        /// SqlSyntaxException.
        /// </summary>
        public IResult<Statements> CheckConformance() =>
            from statements in checkConformance(none<Segment>())
            select new Statements(statements);

        /// <summary>
        /// Checks the whole script but keeps only the findings of the statement that starts on the
        /// segment's line.
        /// </summary>
        protected IResult<Statement> checkStatementConformance(Segment statementSegment) =>
            from statements in checkConformance(statementSegment.Some())
            select statements[0];

        IResult<List<Statement>> checkConformance(IMaybe<Segment> anyStatementSegment)
        {
            if (!parse(SqlSource).If(out var fragment, out var exception))
            {
                return failure<List<Statement>>(exception);
            }

            try
            {
                var lines = new TextLines(SqlSource);
                var statements = ((TSqlScript) fragment).Batches
                    .SelectMany(b => b.Statements)
                    .Select(s => new Statement(lines.Segment(s.StartOffset, s.FragmentLength),
                        SqlSource.Substring(s.StartOffset, s.FragmentLength)))
                    .ToList();
                var found = findings(fragment, lines).OrderBy(nc => nc.Segment.Index).ToList();

                if (anyStatementSegment.If(out var statementSegment))
                {
                    var statement = statements.FirstOrDefault(s => s.Segment.Line == statementSegment.Line);
                    if (statement == null)
                    {
                        return $"No statement starts at line {statementSegment.Line}".Failure<List<Statement>>();
                    }

                    statements = new List<Statement> { statement };
                    found = found.Where(nc => statement.Segment.Contains(nc.Segment)).ToList();
                }

                if (Configuration.CheckLimit > 0)
                {
                    found = found.Take(Configuration.CheckLimit).ToList();
                }

                NonConformances = new NonConformances(found, lines);
                return statements.Success();
            }
            catch (Exception checkException)
            {
                return failure<List<Statement>>(checkException);
            }
        }

        IEnumerable<NonConformance> findings(TSqlFragment fragment, TextLines lines)
        {
            var checks = Configuration.Checks.ToList();
            var tokens = fragment.ScriptTokenStream;
            var found = new List<NonConformance>();

            if (checks.Contains(ConfigurationType.Spelling))
            {
                found.AddRange(SpellChecker.checkComments(Configuration.DictionaryFolder, tokens, lines));
            }

            if (checks.Contains(ConfigurationType.KeywordCase))
            {
                found.AddRange(Checks.keywordCase(tokens, lines));
            }

            if (checks.Contains(ConfigurationType.Naming))
            {
                found.AddRange(Checks.naming(fragment, lines));
            }

            return found;
        }

        static IResult<TSqlFragment> parse(string sqlSource)
        {
            var parser = new TSql160Parser(true);
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new StringReader(sqlSource))
            {
                fragment = parser.Parse(reader, out errors);
            }

            if (errors.Count == 0)
            {
                return fragment.Success();
            }

            var first = errors[0];
            var message = $"Syntax error at line {first.Line}, column {first.Column}: {first.Message}";
            if (errors.Count > 1)
            {
                message += $" ({errors.Count} syntax errors)";
            }

            var exceptions = errors.Select(e => (Exception) new SqlSyntaxException(e.Line, e.Column, e.Message));
            return failure<TSqlFragment>(new FullStackException(message, new MultiExceptions(exceptions.ToList())));
        }

        static IResult<string> formattedByCount(string sqlSource, SqlScriptGeneratorOptions options, int count)
        {
            var text = sqlSource;
            for (var pass = 0; pass < count; pass++)
            {
                if (!parse(text).If(out var fragment, out var exception))
                {
                    return failure<string>(exception);
                }

                new Sql160ScriptGenerator(options).GenerateScript(fragment, out var formatted);
                if (formatted == text)
                {
                    break;
                }

                text = formatted;
            }

            return text.Success();
        }

        /// <summary>
        /// The default options with comments preserved, set by the formatting options file's lines
        /// "Property = Value" when there is one; an unknown property fails, naming it and the file.
        /// </summary>
        static IResult<SqlScriptGeneratorOptions> generatorOptions(IProvideSqlConformanceConfiguration configuration)
        {
            var options = new SqlScriptGeneratorOptions { PreserveComments = true };
            if (!configuration.FormattingOptionsFile.If(out var file))
            {
                return options.Success();
            }

            if (!SettingsFile.Read(file.FullPath).If(out var settings, out var exception))
            {
                return failure<SqlScriptGeneratorOptions>(exception);
            }

            foreach (var (_, name, text) in settings)
            {
                var property = typeof(SqlScriptGeneratorOptions).GetProperty(name);
                if (text == null || property == null || !property.CanWrite)
                {
                    return $"Unknown formatting option '{name}' in {file}".Failure<SqlScriptGeneratorOptions>();
                }

                var type = property.PropertyType;
                var set = tryTo(() =>
                {
                    var value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                    property.SetValue(options, value);
                    return property;
                });
                if (!set.If(out _, out exception))
                {
                    return failure<SqlScriptGeneratorOptions>(exception);
                }
            }

            return options.Success();
        }
    }
}
