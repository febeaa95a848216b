using System;

namespace Core.Exceptions
{
    /// <summary>
    /// Builds exceptions.
    /// </summary>
    public static class Throwing
    {
        /// <summary>
        /// An exception with the message; it is returned, not thrown.
        /// </summary>
        public static Exception Throws(string message) => new Exception(message);
    }
}
