using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// A single-threaded SynchronizationContext with its own thread that runs what is posted, in
    /// order, as the viewer's UI thread would.
    /// </summary>
    public sealed class PumpingContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();
        private readonly Thread thread;

        public PumpingContext()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in queue.GetConsumingEnumerable()) work.Key(work.Value);
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Queues d; once the context has ended, what is posted is dropped, as on a closed UI thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            try { queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state)); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs f on this context. Its result is handed on after what f posted before it ended.
        /// </summary>
        public Task<T> Run<T>(Func<Task<T>> f)
        {
            var tcs = new TaskCompletionSource<T>();
            Post(async _ =>
            {
                try
                {
                    var result = await f();
                    Post(r => tcs.SetResult((T)r), result);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);
            return tcs.Task;
        }

        /// <summary>
        /// Runs what is still queued, then ends the thread.
        /// </summary>
        public void Dispose()
        {
            queue.CompleteAdding();
            thread.Join();
        }
    }
}
