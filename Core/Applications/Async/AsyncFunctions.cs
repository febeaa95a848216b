using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Monads;
using static Core.Monads.MonadFunctions;

namespace Core.Applications.Async
{
    /// <summary>
    /// Runs work as completions, and the shared async lock.
    /// </summary>
    public static class AsyncFunctions
    {
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Runs the function with the token on the caller's context and gives its completion:
        /// cancelled when the token already is or the function throws a cancellation, interrupted
        /// when it throws anything else.
        /// </summary>
        public static Task<ICompletion<T>> runAsync<T>(Func<CancellationToken, ICompletion<T>> func, CancellationToken token) =>
            Task.FromResult(run(() => func(token), token));

        /// <summary>
        /// Runs the action on the caller's context and completes with Unit; cancelled or interrupted
        /// as the function form.
        /// </summary>
        public static Task<ICompletion<Unit>> runAsync(Action action, CancellationToken token) =>
            Task.FromResult(run(() =>
            {
                action();
                return Unit.Completed();
            }, token));

        /// <summary>
        /// An already interrupted completion whose exception carries the message.
        /// </summary>
        public static Task<ICompletion<T>> runInterrupted<T>(string message) => Task.FromResult(message.Interrupted<T>());

        /// <summary>
        /// Waits, with the token, for the one lock shared by all callers; disposing the result releases it.
        /// </summary>
        public static async Task<IDisposable> asyncLock(this CancellationToken token)
        {
            await semaphore.WaitAsync(token);
            return new Releaser();
        }

        private static ICompletion<T> run<T>(Func<ICompletion<T>> func, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return cancelled<T>();
            }

            try
            {
                return func();
            }
            catch (OperationCanceledException)
            {
                return cancelled<T>();
            }
            catch (Exception exception)
            {
                return interrupted<T>(exception);
            }
        }

        /// <summary>
        /// Releases the shared lock.
        /// </summary>
        private sealed class Releaser : IDisposable
        {
            public void Dispose() => semaphore.Release();
        }
    }
}
