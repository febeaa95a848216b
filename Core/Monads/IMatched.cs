using System;

namespace Core.Monads
{
    /// <summary>
    /// The outcome of a match: matched with a value, not matched, or failed with an exception.
    /// </summary>
    public interface IMatched<T>
    {
        /// <summary>
        /// True with the value when matched; otherwise false, with some exception when the match
        /// failed and none when nothing matched.
        /// </summary>
        bool If(out T value, out IMaybe<Exception> anyException);
    }
}
