using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Utilities
{
	/// <summary>
	/// Awaitable auto-reset event: Set releases one waiter, or, when none waits, lets the next
	/// WaitAsync pass at once; either way the event resets by itself.
	/// </summary>
	public class AsyncAutoResetEvent : IAsyncAutoResetEvent
	{
		private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
		private bool _signaled;

		public Task WaitAsync(CancellationToken cancellationToken = default)
		{
			TaskCompletionSource<bool> waiter;
			lock (_waiters)
			{
				if (_signaled)
				{
					_signaled = false;
					return Task.CompletedTask;
				}
				waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				_waiters.Enqueue(waiter);
			}
			if (cancellationToken.CanBeCanceled)
			{
				cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken));
			}
			return waiter.Task;
		}

		public void Set()
		{
			lock (_waiters)
			{
				while (_waiters.Count > 0)
				{
					// A waiter whose wait was cancelled is skipped, so the signal is not lost.
					if (_waiters.Dequeue().TrySetResult(true))
					{
						return;
					}
				}
				_signaled = true;
			}
		}
	}
}
