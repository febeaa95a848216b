/*
 * Implements IResult as Success and Failure. A Failure passes its one exception unchanged into a
 * Failure of the new type from Map, Select and SelectMany without calling the given functions, so
 * in a query the first failure is the one reported and later steps do not run.
 */
using System;
using System.Threading;

namespace Core.Monads
{
    /// <summary>
    /// A successful result.
    /// </summary>
    internal sealed class Success<T> : IResult<T>
    {
        private readonly T value;

        public Success(T value)
        {
            this.value = value;
        }

        public bool If(out T value)
        {
            value = this.value;
            return true;
        }

        public bool If(out T value, out Exception exception)
        {
            value = this.value;
            // Null on success; callers test the boolean first.
            exception = null;
            return true;
        }

        public bool IfNot(out Exception exception)
        {
            exception = null;
            return false;
        }

        public IResult<TResult> Map<TResult>(Func<T, TResult> map) => new Success<TResult>(map(value));

        /// <summary>
        /// A failure from func flows out through its own Map; e.g. value 3, func x =&gt; Success(x
        /// * 2), project (a, b) =&gt; a + b gives Success(9).
        /// </summary>
        public IResult<TResult> SelectMany<TOther, TResult>(Func<T, IResult<TOther>> func, Func<T, TOther, TResult> project) =>
            func(value).Map(other => project(value, other));

        public IResult<TResult> Select<TResult>(Func<T, TResult> map) => Map(map);

        public IMaybe<T> Maybe() => new Some<T>(value);

        /// <summary>
        /// The token is read once, at this call: if it is already cancelled the success turns into
        /// a cancelled completion.
        /// </summary>
        public ICompletion<T> Completion(CancellationToken token) => value.Completed(token);
    }

    /// <summary>
    /// A failed result carrying its exception.
    /// </summary>
    internal sealed class Failure<T> : IResult<T>
    {
        private readonly Exception exception;

        public Failure(Exception exception)
        {
            this.exception = exception;
        }

        public bool If(out T value)
        {
            value = default;
            return false;
        }

        public bool If(out T value, out Exception exception)
        {
            value = default;
            exception = this.exception;
            return false;
        }

        public bool IfNot(out Exception exception)
        {
            exception = this.exception;
            return true;
        }

        public IResult<TResult> Map<TResult>(Func<T, TResult> map) => new Failure<TResult>(exception);

        public IResult<TResult> SelectMany<TOther, TResult>(Func<T, IResult<TOther>> func, Func<T, TOther, TResult> project) =>
            new Failure<TResult>(exception);

        public IResult<TResult> Select<TResult>(Func<T, TResult> map) => new Failure<TResult>(exception);

        public IMaybe<T> Maybe() => new None<T>();

        /// <summary>
        /// The token is not read, so a failure is interrupted even when cancellation was requested.
        /// </summary>
        public ICompletion<T> Completion(CancellationToken token) => new Interrupted<T>(exception);
    }
}
