/*
 * Holds one metric reading and whether it succeeded. Double and long inputs are converted to
 * decimal, and a failure always carries zero.
 */
namespace DalteNo.Telemetry.Metrics
{
	public struct MetricResult
	{
		public MetricResult(bool success, decimal value)
		{
			IsSuccess = success;
			Value = value;
		}

		public bool IsSuccess { get; }

		public decimal Value { get; }

		public static MetricResult Success(decimal value) => new MetricResult(true, value);
		/// <summary>
		/// A NaN, or a double outside the decimal range, throws OverflowException.
		/// </summary>
		public static MetricResult Success(double value) => Success((decimal)value);
		public static MetricResult Success(long value) => Success((decimal)value);

		public static MetricResult Failure() => new MetricResult(false, 0);
	}
}
