using System;

namespace Core.Monads
{
    /// <summary>
    /// The outcome of asynchronous work: completed with a value, cancelled, or interrupted by an
    /// exception.
    /// </summary>
    public interface ICompletion<T>
    {
        /// <summary>
        /// True with the value when completed; otherwise false, with some exception when
        /// interrupted and none when cancelled.
        /// </summary>
        bool If(out T value, out IMaybe<Exception> anyException);

        /// <summary>
        /// True when cancelled.
        /// </summary>
        bool IfCancelled();

        /// <summary>
        /// True with the exception when interrupted.
        /// </summary>
        bool IfInterrupted(out Exception exception);

        /// <summary>
        /// True when not completed, with some exception when interrupted and none when cancelled.
        /// </summary>
        bool IfNot(out IMaybe<Exception> anyException);

        /// <summary>
        /// The state without the value, as another type: interrupted keeps its exception; anything
        /// else becomes cancelled.
        /// </summary>
        ICompletion<TOther> CancelledOnly<TOther>();
    }
}
