using System;

namespace Core.Exceptions
{
    /// <summary>
    /// An exception that wraps the exception that caused it.
    /// </summary>
    public class FullStackException : Exception
    {
        public FullStackException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The inner exception as the given type.
        /// </summary>
        public T InnerExceptionAs<T>() where T : Exception => (T) InnerException;
    }
}
