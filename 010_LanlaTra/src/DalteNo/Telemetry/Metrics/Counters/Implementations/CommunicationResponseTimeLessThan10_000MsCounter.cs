/*
 * Integer counter for requests taking from 1,000 ms up to, but not including, 10,000 ms.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationResponseTimeLessThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan10_000Ms";
    }
}
