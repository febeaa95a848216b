/*
 * Implements IMaybe as Some and None; each method picks its branch by the class, not by testing
 * the value, so a Some holding null still counts as a value.
 */
using System;

namespace Core.Monads
{
    /// <summary>
    /// A maybe holding a value.
    /// </summary>
    internal sealed class Some<T> : IMaybe<T>
    {
        private readonly T value;

        public Some(T value)
        {
            this.value = value;
        }

        public bool IsNone => false;

        public bool If(out T value)
        {
            value = this.value;
            return true;
        }

        public IMaybe<TResult> Map<TResult>(Func<T, TResult> map) => new Some<TResult>(map(value));

        public void IfThen(Action<T> action) => action(value);

        public T DefaultTo(Func<T> defaultFunc) => value;

        /// <summary>
        /// Returns this very instance when the predicate holds.
        /// </summary>
        public IMaybe<T> Where(Func<T, bool> predicate) => predicate(value) ? this : new None<T>();

        /// <summary>
        /// When func gives none, Map on that none gives none too; e.g. value 2, func x =&gt; Some(x
        /// + 1), project (a, b) =&gt; a * b gives Some(6).
        /// </summary>
        public IMaybe<TResult> SelectMany<TOther, TResult>(Func<T, IMaybe<TOther>> func, Func<T, TOther, TResult> project) =>
            func(value).Map(other => project(value, other));

        public IMaybe<TResult> Select<TResult>(Func<T, TResult> map) => Map(map);

        public ICompletion<T> Completion() => new Completed<T>(value);
    }

    /// <summary>
    /// A maybe without a value.
    /// </summary>
    internal sealed class None<T> : IMaybe<T>
    {
        public bool IsNone => true;

        public bool If(out T value)
        {
            value = default;
            return false;
        }

        public IMaybe<TResult> Map<TResult>(Func<T, TResult> map) => new None<TResult>();

        public void IfThen(Action<T> action)
        {
        }

        /// <summary>
        /// defaultFunc runs only here, so a costly default is never built when a value exists.
        /// </summary>
        public T DefaultTo(Func<T> defaultFunc) => defaultFunc();

        public IMaybe<T> Where(Func<T, bool> predicate) => this;

        public IMaybe<TResult> SelectMany<TOther, TResult>(Func<T, IMaybe<TOther>> func, Func<T, TOther, TResult> project) =>
            new None<TResult>();

        public IMaybe<TResult> Select<TResult>(Func<T, TResult> map) => new None<TResult>();

        /// <summary>
        /// No exception exists to carry, so a missing value maps to cancelled, not interrupted.
        /// </summary>
        public ICompletion<T> Completion() => new Cancelled<T>();
    }
}
