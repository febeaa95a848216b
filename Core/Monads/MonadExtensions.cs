using System;
using System.Threading;

namespace Core.Monads
{
    /// <summary>
    /// Wraps values and messages in monads, and unwraps maybes.
    /// </summary>
    public static class MonadExtensions
    {
        /// <summary>
        /// Some value.
        /// </summary>
        public static IMaybe<T> Some<T>(this T value) => new Some<T>(value);

        /// <summary>
        /// Some value when the predicate holds for it, else none.
        /// </summary>
        public static IMaybe<T> SomeIf<T>(this T value, Func<T, bool> predicate) =>
            predicate(value) ? new Some<T>(value) : new None<T>();

        /// <summary>
        /// A successful result.
        /// </summary>
        public static IResult<T> Success<T>(this T value) => new Success<T>(value);

        /// <summary>
        /// A failed result whose exception carries the message.
        /// </summary>
        public static IResult<T> Failure<T>(this string message) => new Failure<T>(new Exception(message));

        /// <summary>
        /// A completed completion.
        /// </summary>
        public static ICompletion<T> Completed<T>(this T value) => new Completed<T>(value);

        /// <summary>
        /// Completed, or cancelled when the token is cancelled.
        /// </summary>
        public static ICompletion<T> Completed<T>(this T value, CancellationToken token) =>
            token.IsCancellationRequested ? new Cancelled<T>() : new Completed<T>(value);

        /// <summary>
        /// An interrupted completion whose exception carries the message.
        /// </summary>
        public static ICompletion<T> Interrupted<T>(this string message) => new Interrupted<T>(new Exception(message));

        /// <summary>
        /// A successful match.
        /// </summary>
        public static IMatched<T> Matched<T>(this T value) => new Matched<T>(value);

        /// <summary>
        /// The value; throws an exception with the message when there is none.
        /// </summary>
        public static T Required<T>(this IMaybe<T> maybe, string message) =>
            maybe.If(out var value) ? value : throw new Exception(message);

        /// <summary>
        /// The text, or the default text when there is none. It wins over the generic form for text.
        /// </summary>
        public static string Required(this IMaybe<string> maybe, string defaultValue) =>
            maybe.If(out var value) ? value : defaultValue;
    }
}
