/*
 * Abstraction over Task.Delay taking milliseconds or a TimeSpan, each cancellable through an
 * optional token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Wrappers
{
    public interface ITaskWrap
    {
        Task Delay(int ms, CancellationToken cancellationToken = default);

        Task Delay(TimeSpan timeSpan, CancellationToken cancellationToken = default);
    }
}
