/*
 * Pairs a success flag with a decimal reading. Failure carries zero, so check IsSuccess before
 * trusting Value.
 */
namespace DalteNo.Telemetry.Data.Counters
{
    public struct MetricResult
    {
        public bool IsSuccess { get; }

        public decimal Value { get; }

        public MetricResult(bool success, decimal value)
        {
            IsSuccess = success;
            Value = value;
        }

        public static MetricResult Success(decimal value)
        {
            return new MetricResult(true, value);
        }

        public static MetricResult Success(double value)
        {
            // The explicit cast throws OverflowException for NaN, infinities or values outside
            // decimal's range.
            return Success((decimal)value);
        }

        public static MetricResult Success(long value)
        {
            return Success((decimal)value);
        }

        public static MetricResult Failure()
        {
            return new MetricResult(false, 0);
        }
    }
}
