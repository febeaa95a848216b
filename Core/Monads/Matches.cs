/*
 * Implements IMatched as three immutable classes, one per outcome; If alone tells them apart: true
 * for Matched, false with none for NotMatched, false with some exception for FailedMatch.
 */
using System;

namespace Core.Monads
{
    /// <summary>
    /// A match holding its value.
    /// </summary>
    internal sealed class Matched<T> : IMatched<T>
    {
        private readonly T value;

        public Matched(T value)
        {
            this.value = value;
        }

        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            value = this.value;
            anyException = new None<Exception>();
            return true;
        }
    }

    /// <summary>
    /// A match that found nothing.
    /// </summary>
    internal sealed class NotMatched<T> : IMatched<T>
    {
        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            // The type's default, so null for a reference type; use value only when If returns
            // true.
            value = default;
            anyException = new None<Exception>();
            return false;
        }
    }

    /// <summary>
    /// A match that failed with an exception.
    /// </summary>
    internal sealed class FailedMatch<T> : IMatched<T>
    {
        private readonly Exception exception;

        public FailedMatch(Exception exception)
        {
            this.exception = exception;
        }

        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            value = default;
            // Wrapped in a Some even if the constructor got null, so IsNone stays false here.
            anyException = new Some<Exception>(exception);
            return false;
        }
    }
}
