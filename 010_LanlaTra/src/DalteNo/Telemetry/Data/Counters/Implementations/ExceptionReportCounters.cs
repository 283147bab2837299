/*
 * Groups three IntMetricCounter subclasses whose only behavior is the Name each reports, all under
 * the "ExceptionReports." prefix.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public static class ExceptionReportCounters
	{
		public class Sent : IntMetricCounter
		{
			public override string Name => "ExceptionReports.Sent";
		}

		public class Dropped : IntMetricCounter
		{
			public override string Name => "ExceptionReports.Dropped";
		}

		public class DuplicateException : IntMetricCounter
		{
			public override string Name => "ExceptionReports.DuplicateException";
		}
	}
}
