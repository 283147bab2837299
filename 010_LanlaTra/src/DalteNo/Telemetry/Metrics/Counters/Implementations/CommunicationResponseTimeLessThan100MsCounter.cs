/*
 * Integer counter for requests answered in under 100 ms, the first bucket StopRequest checks.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationResponseTimeLessThan100MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan100Ms";
    }
}
