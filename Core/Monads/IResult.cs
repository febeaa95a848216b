using System;
using System.Threading;

namespace Core.Monads
{
    /// <summary>
    /// The outcome of an attempt: a success with its value, or a failure with its exception.
    /// </summary>
    public interface IResult<T>
    {
        /// <summary>
        /// True with the value on success.
        /// </summary>
        bool If(out T value);

        /// <summary>
        /// True with the value on success; false with the failure's exception otherwise.
        /// </summary>
        bool If(out T value, out Exception exception);

        /// <summary>
        /// True with the exception on failure.
        /// </summary>
        bool IfNot(out Exception exception);

        /// <summary>
        /// The mapped value on success; a failure passes through.
        /// </summary>
        IResult<TResult> Map<TResult>(Func<T, TResult> map);

        /// <summary>
        /// Query operator: binds the next result and projects both values; stops at the first failure.
        /// </summary>
        IResult<TResult> SelectMany<TOther, TResult>(Func<T, IResult<TOther>> func, Func<T, TOther, TResult> project);

        /// <summary>
        /// Query operator: the same as Map.
        /// </summary>
        IResult<TResult> Select<TResult>(Func<T, TResult> map);

        /// <summary>
        /// Some value on success, none on failure.
        /// </summary>
        IMaybe<T> Maybe();

        /// <summary>
        /// Completed on success (cancelled when the token is); interrupted with the exception on failure.
        /// </summary>
        ICompletion<T> Completion(CancellationToken token);
    }
}
