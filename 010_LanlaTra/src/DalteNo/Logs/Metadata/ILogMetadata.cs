/*
 * Describes one log file: location, log type, application and unique id, plus process id, rollover
 * count, last write time and byte size, which are nullable.
 */
using System;

namespace DalteNo.Logs.Metadata
{
    public interface ILogMetadata
    {
        string Location { get; }

        public int? Pid { get; }

        LoggingType LogType { get; }

        string ApplicationName { get; }
        string UniqueId { get; }
        int? RolloverCount { get; }

        DateTimeOffset? LastWrite { get; }

        long? ByteSize { get; }
    }
}
