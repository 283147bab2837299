/*
 * Try-style checks that turn one file-name part, or a file path, into a typed value. Each check
 * sets its out value to null and returns false when the input does not qualify, so a parser can
 * stop at the first failure. The string, number, date and time checks only read text. The
 * last-write and size checks ask the file wrapper, and any exception from it counts as a failure.
 */
using DalteNo.Wrappers;
using System;

namespace LanlaTra.Logs
{
    public class MetadataMatcher : IMetadataMatcher
    {
        public MetadataMatcher(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        public bool TryString(string metadata, out string value)
        {
            // An empty string fails just as null does.
            value = !string.IsNullOrEmpty(metadata) ? metadata : null;
            return value != null;
        }

        public bool TryPid(string metadata, out int? pid)
        {
            // Fails on null or non-numeric text; a signed value such as "-5" still passes.
            pid = int.TryParse(metadata, out var pidValue) ? (int?)pidValue : null;
            return pid.HasValue;
        }

        public bool TryDate(string[] metadataParts, int startIndex, out DateTime? date)
        {
            // Needs three parts starting at startIndex, joined with dashes as "year-month-day" for
            // DateTime.TryParse. A null array or fewer than three parts from startIndex gives null
            // without parsing.
            date = metadataParts?.Length >= startIndex + 3 && DateTime.TryParse(metadataParts[startIndex] + "-" + metadataParts[startIndex + 1] + "-" + metadataParts[startIndex + 2], out var dateTime)
                ? (DateTime?)dateTime
                : null;
            return date.HasValue;
        }

        public bool TryTime(string metadata, out TimeSpan? timeSpan)
        {
            // Accepts only HHmmss (6 characters) or HHmmssfff (9 characters). For example,
            // "101530250" gives 10:15:30.250 and "101530" gives 10:15:30.
            if (metadata == null || metadata.Length != 6 && metadata.Length != 9)
            {
                timeSpan = null;
                return false;
            }

            if (!int.TryParse(metadata.Substring(0, 2), out var hours) || (hours < 0 || hours > 23))
            {
                timeSpan = null;
                return false;
            }

            if (!int.TryParse(metadata.Substring(2, 2), out var minutes) || (minutes < 0 || minutes > 59))
            {
                timeSpan = null;
                return false;
            }

            if (!int.TryParse(metadata.Substring(4, 2), out var seconds) || (seconds < 0 || seconds > 59))
            {
                timeSpan = null;
                return false;
            }

            var milliseconds = 0;
            // For six-character input milliseconds stays 0.
            if (metadata.Length == 9 && (!int.TryParse(metadata.Substring(6, 3), out milliseconds) || (milliseconds < 0) || (milliseconds > 999)))
            {
                timeSpan = null;
                return false;
            }

            timeSpan = new TimeSpan(0, hours, minutes, seconds, milliseconds);
            return true;
        }

        public bool TryRolloverCounter(string metadata, out int? rolloverCounter)
        {
            rolloverCounter = int.TryParse(metadata, out var rollover) ? (int?)rollover : null;
            return rolloverCounter.HasValue;
        }

        /// <summary>
        /// Looks up the last write of a log
        /// </summary>
        public bool TryLastWrite(string location, out DateTime? lastWrite)
        {
            try
            {
                // An empty path or a missing file gives null without reading the time.
                lastWrite = !string.IsNullOrEmpty(location) && _fileWrap.Exists(location)
                    ? (DateTime?) _fileWrap.GetLastWriteTime(location)
                    : null;
            }
            catch
            {
                // Any exception from the wrapper becomes a failed lookup instead of leaving the
                // method.
                lastWrite = default(DateTime?);
            }

            return lastWrite.HasValue;
        }

        /// <summary>
        /// Looks up the file size of a given file
        /// </summary>
        public bool TryFileSize(string location, out long? byteSize)
        {
            try
            {
                // An empty path or a missing file gives null without reading the size.
                byteSize = !string.IsNullOrEmpty(location) && _fileWrap.Exists(location)
                    ? (long?) _fileWrap.GetSize(location)
                    : null;
            }
            catch
            {
                // Any exception from the wrapper becomes a failed lookup instead of leaving the
                // method.
                byteSize = default(long?);
            }

            return byteSize.HasValue;
        }

        private readonly IFileWrap _fileWrap;
    }
}
