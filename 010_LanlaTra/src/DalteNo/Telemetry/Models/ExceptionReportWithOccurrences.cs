using System.Threading;

namespace DalteNo.Telemetry.Models
{
    /// <summary>
    /// An exception report with the number of times the same exception was reported.
    /// </summary>
    public class ExceptionReportWithOccurrences
    {
        private int _occurrences = 1;

        public ExceptionReportWithOccurrences(ExceptionReport report)
        {
            Report = report;
        }

        public ExceptionReport Report { get; }

        public int Occurrences => _occurrences;

        public void IncrementOccurrences()
        {
            Interlocked.Increment(ref _occurrences);
        }
    }
}
