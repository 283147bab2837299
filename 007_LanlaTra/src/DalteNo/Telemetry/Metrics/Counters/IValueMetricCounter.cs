namespace DalteNo.Telemetry.Metrics.Counters
{
    /// <summary>
    /// An interface to represent a information metric that has a point in time value
    /// that will increment over time. This is useful for measuring the rate at which a
    /// value is increasing over time.
    /// </summary>
    public interface IValueMetricCounter<in T> : IMetricCounter
    {
        /// <summary>
        /// Represents an occurrence of this metric.
        /// </summary>
        void Increment();

        /// <summary>
        /// Represents n occurrences of this metric.
        /// </summary>
        void Increment(T by);
    }
}
