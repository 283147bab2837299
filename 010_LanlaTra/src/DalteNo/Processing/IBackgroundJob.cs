/*
 * Named job with an interval whose Process runs asynchronously with a cancellation token and job
 * context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public interface IBackgroundJob
    {
        TimeSpan Interval { get; }
        string Name { get; }

        Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext);
    }
}
