/*
 * Immutable description of one log file: its path, the parsed file-name fields, and its last write
 * time and byte size. Fields that a name layout does not supply stay null. Equality is by value
 * over all eight properties.
 */
using System;
using DalteNo.Logs;
using DalteNo.Logs.Metadata;

namespace LanlaTra.Logs.Metadata
{
    public class LogMetadata : ILogMetadata
    {
        public string Location { get; }

        public int? Pid { get; }

        public LoggingType LogType { get; }

        public string ApplicationName { get; }

        public string UniqueId { get; }

        public int? RolloverCount { get; }

        public DateTimeOffset? LastWrite { get; }

        public long? ByteSize { get; }

        public LogMetadata(
            string location,
            int? pid,
            LoggingType logType,
            string applicationName,
            string uniqueId,
            int? rolloverCount,
            DateTimeOffset? lastWrite,
            long? byteSize)
        {
            Location = location;
            Pid = pid;
            LogType = logType;
            ApplicationName = applicationName;
            UniqueId = uniqueId;
            RolloverCount = rolloverCount;
            LastWrite = lastWrite;
            ByteSize = byteSize;
        }

        /// <summary>
        /// Returns false for null or for any object that is not a LogMetadata.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is LogMetadata other)
            {
                // Two nulls in the same nullable property compare equal. LastWrite equality on
                // DateTimeOffset compares instants, so the same moment with different offsets
                // counts as equal.
                if (Location == other.Location &&
                    Pid == other.Pid &&
                    LogType == other.LogType &&
                    ApplicationName == other.ApplicationName &&
                    UniqueId == other.UniqueId &&
                    RolloverCount == other.RolloverCount &&
                    LastWrite == other.LastWrite &&
                    ByteSize == other.ByteSize)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
