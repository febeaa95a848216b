using System;

namespace Core.Monads
{
    /// <summary>
    /// Factories of the empty, failed, cancelled, interrupted and unmatched states.
    /// </summary>
    public static class MonadFunctions
    {
        /// <summary>
        /// The empty maybe.
        /// </summary>
        public static IMaybe<T> none<T>() => new None<T>();

        /// <summary>
        /// Some value from the function when the condition is true, else none; the function runs
        /// only when the condition is true.
        /// </summary>
        public static IMaybe<T> maybe<T>(bool condition, Func<T> value) => condition ? new Some<T>(value()) : new None<T>();

        /// <summary>
        /// A failed result carrying the exception.
        /// </summary>
        public static IResult<T> failure<T>(Exception exception) => new Failure<T>(exception);

        /// <summary>
        /// A cancelled completion.
        /// </summary>
        public static ICompletion<T> cancelled<T>() => new Cancelled<T>();

        /// <summary>
        /// An interrupted completion carrying the exception.
        /// </summary>
        public static ICompletion<T> interrupted<T>(Exception exception) => new Interrupted<T>(exception);

        /// <summary>
        /// A failed match carrying the exception.
        /// </summary>
        public static IMatched<T> failedMatch<T>(Exception exception) => new FailedMatch<T>(exception);

        /// <summary>
        /// A match that found nothing, without an exception.
        /// </summary>
        public static IMatched<T> notMatched<T>() => new NotMatched<T>();
    }
}
