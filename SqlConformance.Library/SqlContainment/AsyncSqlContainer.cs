using System.Threading;
using System.Threading.Tasks;
using Core.Monads;
using SqlConformance.Library.SqlConformance;
using static Core.Applications.Async.AsyncFunctions;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlContainment
{
    /// <summary>
    /// A SqlContainer whose checks run on the thread pool.
    /// </summary>
    public class AsyncSqlContainer : SqlContainer
    {
        AsyncSqlContainer(string sqlSource, IProvideSqlConformanceConfiguration configuration) : base(sqlSource, configuration)
        {
        }

        /// <summary>
        /// Succeeds on any text, as Create does; with checkNow the script is checked at once: only the
        /// statement starting on the segment's line when there is a segment, else all of it.
        /// </summary>
        public static Task<ICompletion<AsyncSqlContainer>> CreateAsync(string sqlSource,
            IProvideSqlConformanceConfiguration configuration, IMaybe<Segment> statementSegment, CancellationToken token,
            bool checkNow) =>
            runAsync(t =>
            {
                var sqlContainer = new AsyncSqlContainer(sqlSource, configuration);
                if (!checkNow)
                {
                    return sqlContainer.Completed(t);
                }

                var checkedContainer = statementSegment.If(out var segment)
                    ? sqlContainer.checkStatementConformance(segment).Map(_ => sqlContainer)
                    : sqlContainer.CheckConformance().Map(_ => sqlContainer);
                return checkedContainer.Completion(t);
            }, token);

        /// <summary>
        /// A container of the statement's text alone; its positions are within that text.
        /// </summary>
        public static Task<ICompletion<AsyncSqlContainer>> CreatePartialAsync(Statement statement,
            IProvideSqlConformanceConfiguration configuration, CancellationToken token) =>
            CreateAsync(statement.Text, configuration, none<Segment>(), token, false);

        public Task<ICompletion<Statements>> CheckConformanceAsync(CancellationToken token) =>
            Task.Run(() => runAsync(t => CheckConformance().Completion(t), token));

        /// <summary>
        /// Checks the statement of the current text that starts on the segment's line: NonConformances
        /// then holds only its findings, at their places in the whole script.
        /// </summary>
        public Task<ICompletion<Statement>> CheckStatementConformanceAsync(Segment statementSegment,
            CancellationToken token) =>
            Task.Run(() => runAsync(t => checkStatementConformance(statementSegment).Completion(t), token));
    }
}
