/*
 * Integer counter reported as communicationExceptionCount, incremented by
 * CommunicationMetricTracker when a request context carries an exception.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public class CommunicationExceptionCounter : IntMetricCounter
    {
        public override string Name => "communicationExceptionCount";
    }
}
