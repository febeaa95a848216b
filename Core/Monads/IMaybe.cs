using System;

namespace Core.Monads
{
    /// <summary>
    /// A value that may be missing: some value, or none.
    /// </summary>
    public interface IMaybe<T>
    {
        /// <summary>
        /// True when there is no value.
        /// </summary>
        bool IsNone { get; }

        /// <summary>
        /// True with the value when there is one; false with the default otherwise.
        /// </summary>
        bool If(out T value);

        /// <summary>
        /// The mapped value, or none when there is no value.
        /// </summary>
        IMaybe<TResult> Map<TResult>(Func<T, TResult> map);

        /// <summary>
        /// Runs the action only when there is a value.
        /// </summary>
        void IfThen(Action<T> action);

        /// <summary>
        /// The value, or the result of the function when there is none.
        /// </summary>
        T DefaultTo(Func<T> defaultFunc);

        /// <summary>
        /// Keeps the value only when the predicate holds for it.
        /// </summary>
        IMaybe<T> Where(Func<T, bool> predicate);

        /// <summary>
        /// Query operator: binds the next maybe and projects both values; none at the first empty step.
        /// </summary>
        IMaybe<TResult> SelectMany<TOther, TResult>(Func<T, IMaybe<TOther>> func, Func<T, TOther, TResult> project);

        /// <summary>
        /// Query operator: the same as Map.
        /// </summary>
        IMaybe<TResult> Select<TResult>(Func<T, TResult> map);

        /// <summary>
        /// Completed with the value, or cancelled when there is none.
        /// </summary>
        ICompletion<T> Completion();
    }
}
