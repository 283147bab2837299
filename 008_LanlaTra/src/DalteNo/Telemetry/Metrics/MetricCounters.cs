/*
 * Holds an empty class whose parameterless constructor does nothing.
 */
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Metrics
{
    public class MetricCounters
    {
        public MetricCounters()
        {
        }
    }
}
