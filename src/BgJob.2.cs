/*
 * Runs one cancellable action and lets other code wait until it has finished. Invoke runs the
 * action with the source's token unless cancellation was already requested, and it ignores
 * OperationCanceledException. In every case it sets the reset event, so AsyncWaitComplete callers
 * resume. Cancel only flags the token, and the action must observe it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalroMex.Feather;

public sealed class BgJob
{
    private readonly Action<CancellationToken> job;
    private readonly global::Feather.Logic.Utility.AsyncAutoResetEvent resetEvent;
    private readonly CancellationTokenSource cts;

    public bool IsCancellationRequested => cts.IsCancellationRequested;

    public BgJob(Action<CancellationToken> job)
    {
        this.job = job;
        resetEvent = new(false);
        cts = new();
    }

    public void Invoke()
    {
        try
        {
            if (cts.IsCancellationRequested) return;
            var cancellationToken = cts.Token;
            job.Invoke(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // This runs in finally, so waiters also resume when the job was skipped, was cancelled
            // or threw another exception.
            resetEvent.Set();
        }
    }

    public Task AsyncWaitComplete(CancellationToken cancelToken)
    {
        return resetEvent.WaitAsync(cancelToken);
    }

    public void Cancel()
    {
        cts.Cancel();
    }
}
