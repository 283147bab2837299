/*
 * Extends IMetricCounter with increments, either parameterless or by an amount of type T.
 */
namespace DalteNo.Telemetry.Data.Counters
{
	public interface IValueMetricCounter<in T> : IMetricCounter
	{
		void Increment();

		void Increment(T by);
	}
}
