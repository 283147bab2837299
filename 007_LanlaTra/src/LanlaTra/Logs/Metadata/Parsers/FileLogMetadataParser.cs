/*
 * Reads the metadata of one log file from an underscore-separated name of three to five parts,
 * then adds the file's last write time and size. The first two parts are always the PID and the
 * log type. The remaining parts follow one of three layouts: uniqueId; uniqueId_rollover or
 * app_uniqueId; or app_uniqueId_rollover. Any part that fails to parse, or a file whose time or
 * size cannot be read, yields null, so callers see either complete metadata or nothing.
 */
using DalteNo.Logs;

namespace LanlaTra.Logs.Metadata.Parsers
{
    public class FileLogMetadataParser : IFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        /// <summary>
        /// Return null if could not parse any information, or is missing necessary information.
        /// </summary>
        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            int pid;
            LoggingType logType;
            string applicationName = null;
            string uniqueId = null;
            int? rolloverCounter = null;

            // This repeats the factory's range check, so the parser is safe when called directly.
            if (fileNameParts.Length < 3 || fileNameParts.Length > 5)
            {
                return null;
            }

            if (!_metadataMatcher.TryPid(fileNameParts[0], out pid))
            {
                return null;
            }

            if (!_metadataMatcher.TryLogType(fileNameParts[1], out logType))
            {
                return null;
            }

            if (fileNameParts.Length == 3)
            {
                if (!_metadataMatcher.TryString(fileNameParts[2], out uniqueId))
                {
                    return null;
                }
            }
            else if (fileNameParts.Length == 4)
            {
                // With four parts, an integer last part decides the layout. For example,
                // "1234_Security_abc_2" gives unique ID "abc" and rollover 2, while
                // "1234_Security_app_abc" gives application "app" and unique ID "abc". A numeric
                // unique ID in a four-part name is read as a rollover counter.
                if (_metadataMatcher.TryRolloverCounter(fileNameParts[3], out rolloverCounter))
                {
                    if (!_metadataMatcher.TryString(fileNameParts[2], out uniqueId))
                    {
                        return null;
                    }
                }
                else
                {
                    if (!_metadataMatcher.TryString(fileNameParts[2], out applicationName))
                    {
                        return null;
                    }

                    if (!_metadataMatcher.TryString(fileNameParts[3], out uniqueId))
                    {
                        return null;
                    }
                }
            }
            else if (fileNameParts.Length == 5)
            {
                if (!_metadataMatcher.TryString(fileNameParts[2], out applicationName))
                {
                    return null;
                }

                if (!_metadataMatcher.TryString(fileNameParts[3], out uniqueId))
                {
                    return null;
                }

                // In the five-part layout the rollover counter is required.
                if (!_metadataMatcher.TryRolloverCounter(fileNameParts[4], out rolloverCounter))
                {
                    return null;
                }
            }

            // File facts are read only after the name has parsed, so names that fail never touch
            // the file system.
            if (!_metadataMatcher.TryLastWrite(location, out var lastWriteTime))
            {
                return null;
            }

            if (!_metadataMatcher.TryFileSize(location, out var byteSize))
            {
                return null;
            }

            // The DateTime last write time converts implicitly to DateTimeOffset, taking its
            // offset from the DateTime's Kind.
            return new LogMetadata(
                location,
                pid,
                logType,
                applicationName,
                uniqueId,
                rolloverCounter,
                lastWriteTime,
                byteSize);
        }
    }
}
