/*
 * Lets callers await a Process exit as a Task<bool>, either cancellable by a token or also bounded
 * by a millisecond timeout that yields false.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Utilities
{
	/// <summary>
	/// Extensions to the .NET <see cref="Process"/> class.
	/// </summary>
	public static class ProcessExtensions
	{
		/// <summary>
		/// Wait asynchronously for a process to exit.
		/// <para>https://stackoverflow.com/a/19542391</para>
		/// </summary>
		public static Task<bool> WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
		{
			// Asynchronous continuations keep awaiting code from running inline inside the Exited
			// handler.
			var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

			void Process_Exited (object sender, EventArgs args)
			{
				completionSource.TrySetResult(true);
			}

			process.EnableRaisingEvents = true;
			process.Exited += Process_Exited;

			if (cancellationToken != default(CancellationToken))
			{
				_ = completionSource.Task.ContinueWith(_ =>
				{
					process.Exited -= Process_Exited;
				}, cancellationToken);

				cancellationToken.Register(() =>
				{
					completionSource.TrySetCanceled();
				});
			}

			// Checked after subscribing so an exit that happened earlier still completes the task;
			// TrySetResult ignores a second completion.
			if (process.HasExited)
			{
				completionSource.TrySetResult(true);
			}

			return completionSource.Task;
		}

		/// <summary>
		/// Wait asynchronously for a process to exit.
		/// <para>https://stackoverflow.com/a/25248253</para>
		/// </summary>
		public static async Task<bool> WaitForExitAsync(this Process process, int timeout, CancellationToken cancellationToken = default)
		{
			// WhenAny returns the first finished task; the second await gives true on exit or
			// false when the delay wins first.
			return await await Task.WhenAny(
				process.WaitForExitAsync(cancellationToken),
				Task.Delay(timeout, cancellationToken).ContinueWith(task => false, cancellationToken)
			);
		}
	}
}
