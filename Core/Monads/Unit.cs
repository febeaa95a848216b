using System.Threading;

namespace Core.Monads
{
    /// <summary>
    /// The value of work that returns nothing.
    /// </summary>
    public sealed class Unit
    {
        private static readonly Unit value = new Unit();

        private Unit()
        {
        }

        /// <summary>
        /// A successful result.
        /// </summary>
        public static IResult<Unit> Success() => new Success<Unit>(value);

        /// <summary>
        /// A completed completion.
        /// </summary>
        public static ICompletion<Unit> Completed() => new Completed<Unit>(value);

        /// <summary>
        /// Completed, or cancelled when the token is cancelled.
        /// </summary>
        public static ICompletion<Unit> Completed(CancellationToken token) => MonadExtensions.Completed(value, token);
    }
}
