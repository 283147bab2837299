/*
 * Integer counter for requests whose response took 10,000 ms or more, the final bucket in
 * StopRequest.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationResponseTimeGreaterThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeGreaterThan10_000Ms";
    }
}
