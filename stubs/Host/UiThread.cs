// Part of the stand-in IDE: its UI thread, which pumps a SynchronizationContext so that work
// switching to the main thread (JoinableTaskFactory.SwitchToMainThreadAsync) runs there.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;

namespace TSqlCop.Host
{
    public class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue =
            new BlockingCollection<(SendOrPostCallback callback, object state)>();
        private readonly Thread thread;
        private int pending;

        public UiThread()
        {
            thread = new Thread(pump) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// True when nothing is queued or running on the UI thread.
        /// </summary>
        public bool IsIdle => Volatile.Read(ref pending) == 0;

        /// <summary>
        /// Raised for an exception that escaped work posted to the UI thread.
        /// </summary>
        public event Action<Exception> Failed;

        public DateTime LastPost { get; private set; } = DateTime.Now;

        public override void Post(SendOrPostCallback callback, object state)
        {
            LastPost = DateTime.Now;
            Interlocked.Increment(ref pending);
            queue.Add((callback, state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (Thread.CurrentThread == thread)
            {
                callback(state);
                return;
            }

            Exception exception = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try
                    {
                        callback(s);
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }

            if (exception != null)
            {
                throw exception;
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Invoke(Action action) => Send(_ => action(), null);

        public T Invoke<T>(Func<T> func)
        {
            var result = default(T);
            Send(_ => result = func(), null);
            return result;
        }

        private void pump()
        {
            // Windows Forms would otherwise put its own context on this thread when the rename
            // dialog is made, and nothing would pump that one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception exception)
                {
                    Failed?.Invoke(exception);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }
    }
}
