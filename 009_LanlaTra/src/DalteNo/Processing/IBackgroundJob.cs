/*
 * Background job contract with a name, a run interval, a one-time flag and a cancellable
 * asynchronous Process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public interface IBackgroundJob
    {
        TimeSpan Interval { get; }
        bool OneTime { get; }
        string Name { get; }
        Task Process(CancellationToken cancellationToken);
    }
}
