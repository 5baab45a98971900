/*
 * An awaitable auto-reset signal: each Set releases exactly one pending WaitAsync caller, oldest
 * first, or, with nobody waiting, leaves the event signaled so the next WaitAsync completes at
 * once and clears it. Repeated Set calls with no waiters still store only one signal. The queue
 * object is the lock for both the queue and the flag.
 */
using System.Threading.Tasks;

namespace Feather.Logic.Utility
{
    public sealed class AsyncAutoResetEvent
    {
        private readonly Queue<TaskCompletionSource> _queue;
        private bool _signaled;

        public AsyncAutoResetEvent(bool signaled)
        {
            _queue = new Queue<TaskCompletionSource>();
            _signaled = signaled;
        }

        public Task WaitAsync(CancellationToken cancellationToken = default)
        {
            lock (_queue)
            {
                if (_signaled)
                {
                    _signaled = false;
                    return Task.CompletedTask;
                }
                else
                {
                    var tcs = new TaskCompletionSource();
                    if (cancellationToken.CanBeCanceled)
                    {
                        var registration = cancellationToken.Register(
                            () => tcs.TrySetCanceled());

                        tcs.Task.ContinueWith(
                            _ => registration.Unregister(),
                            cancellationToken,
                            TaskContinuationOptions.OnlyOnRanToCompletion,
                            TaskScheduler.Default);
                    }
                    _queue.Enqueue(tcs);
                    return tcs.Task;
                }
            }
        }

        public void Set()
        {
            TaskCompletionSource tcs = null;
            lock (_queue)
            {
                // A waiter whose token was cancelled has already completed; it is dropped, and the
                // signal goes to the next live waiter.
                while (tcs == null && _queue.Count > 0)
                {
                    tcs = _queue.Dequeue();
                    if (tcs.Task.IsCompleted)
                        tcs = null;
                }
                if (tcs == null && !_signaled)
                {
                    _signaled = true;
                }
            }
            // The waiter is completed after the lock is released, so continuations that run inline
            // do not run while the lock is held.
            tcs?.TrySetResult();
        }
    }
}
