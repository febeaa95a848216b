using System;

namespace Core.Monads
{
    /// <summary>
    /// Turns code that throws into results.
    /// </summary>
    public static class AttemptFunctions
    {
        /// <summary>
        /// Success with the function's value, or a failure with the exception it throws.
        /// </summary>
        public static IResult<T> tryTo<T>(Func<T> func)
        {
            try
            {
                return new Success<T>(func());
            }
            catch (Exception exception)
            {
                return new Failure<T>(exception);
            }
        }
    }
}
