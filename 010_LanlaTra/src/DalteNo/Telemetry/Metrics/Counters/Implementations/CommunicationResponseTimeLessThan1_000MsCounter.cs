/*
 * Integer counter for requests taking from 100 ms up to, but not including, 1,000 ms.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationResponseTimeLessThan1_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan1_000Ms";
    }
}
