using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Feather.Logic.Utility;

/// <summary>
/// An auto-reset event whose waiters await a Task; each Set releases at most one waiter.
/// </summary>
public sealed class AsyncAutoResetEvent
{
    /// <summary>
    /// The queue of TCSs that other callers are blocked on.
    /// All access to this queue and the <see cref="_signaled"/> field must be synchronized.
    /// </summary>
    private readonly Queue<TaskCompletionSource> _queue;

    /// <summary>
    /// A value indicating whether this event is already in a signaled state.
    /// </summary>
    /// <devremarks>
    /// All access to this field and the <see cref="_queue"/> field must be synchronized.
    /// </devremarks>
    private bool _signaled;

    /// <summary>
    /// Passing true lets the first WaitAsync complete immediately.
    /// </summary>
    public AsyncAutoResetEvent(bool signaled)
    {
        _queue = new Queue<TaskCompletionSource>();
        _signaled = signaled;
    }

    /// <summary>
    /// Exposes a <see cref="Task"/> object that completes when the event is next set.
    /// </summary>
    public Task WaitAsync(CancellationToken cancellationToken = default)
    {
        lock (_queue)
        {
            // Consuming the signal resets it, so only one waiter passes per Set.
            if (_signaled)
            {
                _signaled = false;
                return Task.CompletedTask;
            }
            else
            {
                // We must create a new task completion source that also supports cancellation.
                // When we're canceled, our completion source is skipped the next time the event is set.
                var tcs = new TaskCompletionSource();
                if (cancellationToken.CanBeCanceled)
                {
                    // Cancellation completes the task as canceled while it stays in the queue; Set
                    // skips it later.
                    CancellationTokenRegistration registration = cancellationToken.Register(() => tcs.TrySetCanceled());

                    // The registration is released only when the wait succeeds; the continuation
                    // is itself tied to the same token.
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

    /// <summary>
    /// Sets the event.
    /// </summary>
    public void Set()
    {
        TaskCompletionSource? toRelease = null;

        lock (_queue)
        {
            // Discards canceled or otherwise completed entries until a live waiter is found.
            while (toRelease == null && _queue.Count > 0)
            {
                var candidate = _queue.Dequeue();
                if (!candidate.Task.IsCompleted)
                    toRelease = candidate;
            }

            // With no live waiter the signal is stored; repeated Sets do not accumulate beyond
            // one.
            if (toRelease == null && !_signaled)
            {
                _signaled = true;
            }
        }

        // Completed outside the lock so continuations of the released waiter do not run while the
        // lock is held.
        toRelease?.TrySetResult();
    }
}
