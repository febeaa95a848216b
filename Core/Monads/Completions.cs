/*
 * Implements the three states of ICompletion as immutable classes; each method answers by which
 * class it is, not by flags. Completed holds the value, Interrupted the exception, Cancelled
 * nothing. The exception maybe from If and IfNot is none for both Completed and Cancelled, so the
 * boolean tells those two apart.
 */
using System;

namespace Core.Monads
{
    /// <summary>
    /// A completion holding its value.
    /// </summary>
    internal sealed class Completed<T> : ICompletion<T>
    {
        private readonly T value;

        public Completed(T value)
        {
            this.value = value;
        }

        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            value = this.value;
            // A None, not null, so callers can read the maybe without a null check.
            anyException = new None<Exception>();
            return true;
        }

        public bool IfCancelled() => false;

        public bool IfInterrupted(out Exception exception)
        {
            // Null here; read exception only when the method returns true.
            exception = null;
            return false;
        }

        public bool IfNot(out IMaybe<Exception> anyException)
        {
            anyException = new None<Exception>();
            return false;
        }

        /// <summary>
        /// The value of T cannot become a TOther, so a completed state is reported as cancelled and
        /// the value is dropped.
        /// </summary>
        public ICompletion<TOther> CancelledOnly<TOther>() => new Cancelled<TOther>();
    }

    /// <summary>
    /// A completion that was cancelled.
    /// </summary>
    internal sealed class Cancelled<T> : ICompletion<T>
    {
        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            value = default;
            anyException = new None<Exception>();
            return false;
        }

        public bool IfCancelled() => true;

        public bool IfInterrupted(out Exception exception)
        {
            exception = null;
            return false;
        }

        public bool IfNot(out IMaybe<Exception> anyException)
        {
            anyException = new None<Exception>();
            return true;
        }

        public ICompletion<TOther> CancelledOnly<TOther>() => new Cancelled<TOther>();
    }

    /// <summary>
    /// A completion interrupted by an exception.
    /// </summary>
    internal sealed class Interrupted<T> : ICompletion<T>
    {
        private readonly Exception exception;

        public Interrupted(Exception exception)
        {
            this.exception = exception;
        }

        public bool If(out T value, out IMaybe<Exception> anyException)
        {
            value = default;
            anyException = new Some<Exception>(exception);
            return false;
        }

        public bool IfCancelled() => false;

        public bool IfInterrupted(out Exception exception)
        {
            exception = this.exception;
            return true;
        }

        public bool IfNot(out IMaybe<Exception> anyException)
        {
            anyException = new Some<Exception>(exception);
            return true;
        }

        /// <summary>
        /// The same exception object goes to the new type, so the cause survives a chain: an
        /// Interrupted&lt;int&gt; becomes an Interrupted&lt;string&gt; with that exception.
        /// </summary>
        public ICompletion<TOther> CancelledOnly<TOther>() => new Interrupted<TOther>(exception);
    }
}
