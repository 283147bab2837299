/*
 * Try methods that each pull one value from metadata text, or from a location for last write time
 * and file size, returning false when none is found.
 */
using System;

namespace DalteNo.Logs.Metadata
{
    public interface IMetadataMatcher
    {
        bool TryString(string metadata, out string value);

        bool TryPid(string metadata, out int pid);

        bool TryLogType(string metadata, out LoggingType logType);

        bool TryRolloverCounter(string metadata, out int? rolloverCounter);

        bool TryLastWrite(string location, out DateTime lastWrite);

        bool TryFileSize(string location, out long byteSize);
    }
}
