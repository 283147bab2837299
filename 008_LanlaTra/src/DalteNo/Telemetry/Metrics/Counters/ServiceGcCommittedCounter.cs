using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DalteNo.Telemetry.Data.Counters;
using logging = DalteNo.Logs.NLogManager;

namespace DalteNo.Telemetry.Metrics.Counters
{
    /// <summary>
    /// .NET counter that reads the total number of bytes committed by the garbage collector of the service.
    /// see the description in <see cref="BaseMetricCounter.Name"/> for what it is, where it's from in windows, and what it means.
    /// </summary>
    public class ServiceGcCommittedCounter : BaseMetricCounter
    {
        public override string Name { get; } = "Service.Gc.Committed.Bytes";

        /// <summary>
        /// Created on first read so a missing counter category costs nothing until a value is
        /// requested; the factory's result, null included, is kept for the life of this object.
        /// </summary>
        private readonly System.Lazy<PerformanceCounter> counter = new System.Lazy<PerformanceCounter>(() =>
        {
            try
            {
                return new PerformanceCounter(
                    ".NET CLR Memory",
                    "# Total committed Bytes",
                    "DotnetAgentService");
            }
            catch (System.Exception e)
            {
                logger.Debug(e, "Failed to access performance counters, counters will be ignored.");
                // A null counter makes every later read yield null, so this metric reports failure
                // instead of throwing.
                return null;
            }
        });

        private readonly CounterRateLimiter<float?> rateLimiter;

        private static readonly ILogger logger =
            logging.CreateLogger(nameof(ServiceGcCommittedCounter));

        /// <summary>
        /// default constructor.  uses a rate limiter with thread-safety and features included for limiting the
        /// access time to the counter.
        /// </summary>
        public ServiceGcCommittedCounter()
        {
            // The first argument is passed as the limiter's interval; the reading delegate may
            // yield null, which the limiter hands back as is.
            rateLimiter = new CounterRateLimiter<float?>(10000, GetPerformanceCounterValue);
        }

        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            // The pattern only matches a non-null float, so a null from the limiter falls through
            // to the failure result.
            if (rateLimiter.Next() is float value)
            {
                return Task.FromResult(MetricResult.Success(value));
            }

            return Task.FromResult(MetricResult.Failure());
        }

        private float? GetPerformanceCounterValue()
        {
            try
            {
                // The null-conditional skips the read when the counter could not be created.
                return counter.Value?.NextValue();
            }
            catch (System.Exception e)
            {
                logger.Debug(e, "Failed to get next value from counter, a failure will be returned.");
                // Returning null here rather than rethrowing keeps a counter read failure from
                // reaching the metrics caller.
                return null;
            }
        }
    }
}
