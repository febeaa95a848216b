using System;

namespace Core.Assertions
{
    /// <summary>
    /// Starts assertions.
    /// </summary>
    public static class AssertionFunctions
    {
        /// <summary>
        /// An assertion on the value the function gives; the function runs in OrFailure.
        /// </summary>
        public static Assertion<T> assert<T>(Func<T> func) => new Assertion<T>(func, false, _ => true);
    }
}
