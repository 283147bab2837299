/*
 * Metric counter that callers bump by one or by a T amount.
 */
namespace DalteNo.Telemetry.Data.Counters
{
    public interface IValueMetricCounter<in T> : IMetricCounter
    {
        void Increment();

        void Increment(T by);
    }
}
