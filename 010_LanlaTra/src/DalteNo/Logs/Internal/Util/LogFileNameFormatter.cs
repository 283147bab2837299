/*
 * Builds log and archive file names from the process id, the logging type, an optional source and
 * the startup time. Both public methods share GetBaseFileName; the archive form adds a run of '#'
 * inside braces, one per digit of the maximum archive count, and either form can leave off the
 * ".log" extension.
 */
using System;
using NLog.Layouts;

namespace DalteNo.Logs.Internal.Util
{
    public class LogFileNameFormatter : ILogFileNameFormatter
    {
        private readonly ILogFileUniqueId _logFileUniqueId;
        private readonly string _logFileExtension = ".log";

        public LogFileNameFormatter(ILogFileUniqueId logFileUniqueId) => _logFileUniqueId = logFileUniqueId;

        public string FormatLogFile(LoggingType logType, string logSource, DateTimeOffset startUpTime, bool appendExtension = true) =>
            GetBaseFileName(logType, logSource, startUpTime) + (appendExtension ? _logFileExtension : string.Empty);

        public string FormatArchiveFile(LoggingType logType, string logSource, DateTimeOffset startUpTime, int maxArchiveCount, bool appendExtension = true)
        {
            var baseFileName = GetBaseFileName(logType, logSource, startUpTime);
            // Example: maxArchiveCount 250 has 3 digits, so the name ends in "_{###}" before the
            // extension.
            var archiveFileNumber = new string('#', CountDigits(maxArchiveCount));

            return baseFileName + "_{" + archiveFileNumber + "}" + (appendExtension ? _logFileExtension : string.Empty);
        }

        private string GetBaseFileName(LoggingType logType, string logSource, DateTimeOffset startUpTime)
        {
            // Midnight of the startup day, kept in the startup time's own UTC offset.
            var onTheDate = new DateTimeOffset(startUpTime.Year, startUpTime.Month, startUpTime.Day, 0, 0, 0, startUpTime.Offset);
            var logTypeString = new SimpleLayout(logType.ToString()).FixedText;
            var processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Milliseconds since that midnight, e.g. 01:00:00.500 gives 3,600,500, which is then
            // turned into text by the unique-id encoder.
            var encodedTimeFromBeginningOfDay = _logFileUniqueId.Encode((long)(startUpTime - onTheDate).TotalMilliseconds);

            // With a null or empty source the name has three parts instead of four.
            if (!string.IsNullOrEmpty(logSource))
            {
                var logSourceString = new SimpleLayout(logSource).FixedText;
                return $"{processId}_{logTypeString}_{logSourceString}_{encodedTimeFromBeginningOfDay}";
            }

            return $"{processId}_{logTypeString}_{encodedTimeFromBeginningOfDay}";
        }

        private int CountDigits(int number)
        {
            if (number == 0)
            {
                return 1;
            }

            // Log10 gives digits minus one plus a fraction: 250 gives 2.39, cast to 2, plus one is
            // 3. Negative counts use their absolute value, and Math.Abs throws OverflowException
            // for int.MinValue.
            return (int)Math.Log10(number >= 0 ? number : Math.Abs(number))+1;
        }
    }
}
