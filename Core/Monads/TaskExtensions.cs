using System;
using System.Threading.Tasks;

namespace Core.Monads
{
    /// <summary>
    /// Query operators over tasks of completions.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits the source, then the next step with its value, and projects both values. The first
        /// step that is cancelled or interrupted ends the chain, and its state (with any exception) is
        /// the result; a step that throws is interrupted, or cancelled when the throw is a cancellation.
        /// </summary>
        public static async Task<ICompletion<TResult>> SelectMany<T, TOther, TResult>(this Task<ICompletion<T>> source,
            Func<T, Task<ICompletion<TOther>>> func, Func<T, TOther, TResult> project)
        {
            try
            {
                var completion = await source;
                if (!completion.If(out var value, out _))
                {
                    return completion.CancelledOnly<TResult>();
                }

                var otherCompletion = await func(value);
                if (!otherCompletion.If(out var other, out _))
                {
                    return otherCompletion.CancelledOnly<TResult>();
                }

                return project(value, other).Completed();
            }
            catch (OperationCanceledException)
            {
                return MonadFunctions.cancelled<TResult>();
            }
            catch (Exception exception)
            {
                return MonadFunctions.interrupted<TResult>(exception);
            }
        }

        /// <summary>
        /// Awaits the source and maps its value; a cancelled or interrupted source passes through.
        /// </summary>
        public static async Task<ICompletion<TResult>> Select<T, TResult>(this Task<ICompletion<T>> source, Func<T, TResult> map)
        {
            try
            {
                var completion = await source;
                return completion.If(out var value, out _) ? map(value).Completed() : completion.CancelledOnly<TResult>();
            }
            catch (OperationCanceledException)
            {
                return MonadFunctions.cancelled<TResult>();
            }
            catch (Exception exception)
            {
                return MonadFunctions.interrupted<TResult>(exception);
            }
        }
    }
}
