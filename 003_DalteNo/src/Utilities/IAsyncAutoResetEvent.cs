/*
 * Awaitable signal where WaitAsync completes after Set is called; the token can cancel the wait.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Utilities
{
	public interface IAsyncAutoResetEvent
	{
		Task WaitAsync(CancellationToken cancellationToken = default);

		void Set();
	}
}
