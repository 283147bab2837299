/*
 * Contract for queuing exception reports and reading them back in batches, where each entry
 * carries an occurrence count. DisableQueuing turns further queuing off.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Exceptions
{
    public interface IExceptionsCollector
    {
        Task Queue(ExceptionReport report, CancellationToken cancellationToken = default);

        Task<IReadOnlyCollection<ExceptionReportWithOccurrences>> GetBatch(CancellationToken cancellationToken = default);

        Task DisableQueuing(CancellationToken cancellationToken = default);
    }
}
