/*
 * Queues exception reports one at a time and hands them out in batches that carry occurrences.
 * DisableQueuing is an asynchronous switch that stops further queuing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Exceptions
{
	public interface IExceptionsCollector
	{
		Task Queue(
			ExceptionReport report,
			CancellationToken cancellationToken = default);

		Task<IReadOnlyCollection<ExceptionReportWithOccurrences>> GetBatch(
			CancellationToken cancellationToken = default);

		Task DisableQueuing(CancellationToken cancellationToken = default);
	}
}
