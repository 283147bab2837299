/*
 * Declares an empty class whose only member is a public constructor that does nothing.
 */
namespace DalteNo.Telemetry.Metrics
{
    public class MetricCounters
    {
        public MetricCounters()
        {
        }
    }
}
