/*
 * Runs a cancellable job once per Invoke, skipping it after Cancel, and signals an auto-reset
 * event so AsyncWaitComplete resolves when each run finishes.
 */
using Feather.Logic.Utility;

namespace DalroMex.Feather;

public sealed class BgJob
{
	readonly Action<CancellationToken> job;
	readonly AsyncAutoResetEvent resetEvent;
	readonly CancellationTokenSource cts;

	public bool IsCancellationRequested => cts.IsCancellationRequested;

	public BgJob(Action<CancellationToken> job)
	{
		this.job = job;
		resetEvent = new AsyncAutoResetEvent(false);
		cts = new CancellationTokenSource();
	}

	public void Invoke()
	{
		try
		{
			if (cts.IsCancellationRequested)
			{
				return;
			}

			var ct = cts.Token;
			job(ct);
		}
		catch (OperationCanceledException)
		{
			// do nothing
		}
		finally
		{
			// Set in finally, so a waiter is released even when the job was skipped, cancelled or
			// threw.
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
