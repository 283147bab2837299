/*
 * Groups three integer counters for exception reports under one static class: reports sent,
 * reports dropped and duplicate exceptions, each nested type fixing its own reported name.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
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
