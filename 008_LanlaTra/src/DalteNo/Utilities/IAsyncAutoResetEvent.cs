/*
 * Awaitable signal contract: WaitAsync waits for Set, with optional cancellation.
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
