/*
 * Declares the MetricCounters class, which has no members and no behavior.
 */
namespace DalteNo.Telemetry.Metrics
{
	public class MetricCounters
	{
	}
}
