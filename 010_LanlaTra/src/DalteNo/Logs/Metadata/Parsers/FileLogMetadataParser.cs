/*
 * Builds metadata from the name parts of a structured log file and its location. It reads pid and
 * log type from the first two parts, and the number of parts decides where component, unique id
 * and rollover sit. The file must then exist on disk so its last-write time and size can be read.
 * Any failed step returns null, never partial metadata.
 */
using System;
using LanlaTra.Logs.Metadata;

namespace DalteNo.Logs.Metadata.Parsers
{
    /// <summary>
    /// Parses formalized .NET CLR agent log metadata into an <see cref="ILogMetadata"/> instance.
    /// </summary>
    /// <remarks>
    /// This is successfully parsing the following file name keys stubs:
    /// <code>
    ///     {pid}_{LogType}_{UniqueId}.{logExtension}
    ///     {pid}_{LogType}_{UniqueId}_{rollover}.{logExtension}
    ///     {pid}_{LogType}_{Component}_{UniqueId}.{logExtension}
    ///     {pid}_{LogType}_{Component}_{UniqueId}_{rollover}.{logExtension}
    ///
    ///         ex.1: 64422_Profiler_637191322920859599.log
    ///         ex.2: 64915_Profiler_637191549549794723_1.log
    ///         ex.3: 35707_Agent_Web_637246832856981967.log
    ///         ex.4: 35707_Agent_Web_637246832856981967_1.log
    ///
    /// </code>
    /// </remarks>
    public class FileLogMetadataParser : IFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // The factory makes the same range check, and repeating it here guards direct callers
            // before the fixed indexes below are used.
            const int minPartCount = 3;
            const int maxPartCount = 5;
            if (fileNameParts.Length < minPartCount || fileNameParts.Length > maxPartCount)
            {
                return null;
            }

            int pid;
            var tryPidSuccess = _metadataMatcher.TryPid(fileNameParts[0], out pid);  
            if (!tryPidSuccess)
            {
                return null;
            }

            LoggingType logType;
            var tryLogTypeSuccess = _metadataMatcher.TryLogType(fileNameParts[1], out logType); 
            if (!tryLogTypeSuccess)
            {
                return null;
            }

            string component = null;
            string uniqueId = null;
            int? rollover = null;
            // Lengths outside 3 to 5 have already returned, so no default case is needed.
            switch (fileNameParts.Length)
            {
                case 3:
                    if (!_metadataMatcher.TryString(fileNameParts[2], out uniqueId))
                    {
                        return null;
                    }
                    break;
                case 4:
                    // A final part that parses as an int is taken as the rollover, as in [64915,
                    // Profiler, 637191549549794723, 1]. In [35707, Agent, Web, 637246832856981967]
                    // the last part exceeds int range, so TryParse fails and the Web branch runs.
                    // A unique id small enough to fit an int would be read as a rollover here.
                    if (_metadataMatcher.TryRolloverCounter(fileNameParts[3], out rollover))
                    {
                        if (!_metadataMatcher.TryString(fileNameParts[2], out uniqueId))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // With no rollover, the third part is the component and the fourth is the
                        // unique id.
                        if (!_metadataMatcher.TryString(fileNameParts[2], out component))
                        {
                            return null;
                        }

                        if (!_metadataMatcher.TryString(fileNameParts[3], out uniqueId))
                        {
                            return null;
                        }
                    }
                    break;
                // Five parts need component, unique id and rollover in that order, and any one
                // failing rejects the whole name.
                case 5:
                    if (!_metadataMatcher.TryString(fileNameParts[2], out component))
                    {
                        return null;
                    }

                    if (!_metadataMatcher.TryString(fileNameParts[3], out uniqueId))
                    {
                        return null;
                    }

                    if (!_metadataMatcher.TryRolloverCounter(fileNameParts[4], out rollover))
                    {
                        return null;
                    }

                    break;
            }

            // Disk checks run only after the name has parsed, so badly named files never touch the
            // file system.
            DateTime modified;
            var modifiedSuccess = _metadataMatcher.TryLastWrite(location, out modified);
            if (!modifiedSuccess)
            {
                return null;
            }

            long size;
            var sizeSuccess = _metadataMatcher.TryFileSize(location, out size);
            if (!sizeSuccess)
            {
                return null;
            }

            return new LogMetadata(
                location,
                pid,
                logType,
                component,
                uniqueId,
                rollover,
                modified,
                size);
        }
    }
}
