/*
 * Converts single file-name parts and file attributes into typed values for the parsers. Each Try
 * method returns false on failure rather than throwing.
 */
using System;
using DalteNo.Wrappers;

namespace DalteNo.Logs.Metadata
{
    public class LogMetadataMatcher : IMetadataMatcher
    {
        private readonly IFileWrap _fileWrap;

        public LogMetadataMatcher(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        /// <summary>
        /// A null or empty part fails and yields an empty string, so callers never receive null
        /// from a successful match.
        /// </summary>
        public bool TryString(string metadata, out string value)
        {
            if (string.IsNullOrEmpty(metadata))
            {
                value = string.Empty;
                return false;
            }

            value = metadata;
            return true;
        }

        /// <summary>
        /// This Enum.TryParse overload is case-sensitive. It also accepts a numeric string such as
        /// "1".
        /// </summary>
        public bool TryLogType(string metadata, out LoggingType logType)
        {
            return Enum.TryParse(metadata, out logType);
        }

        public bool TryPid(string metadata, out int pid)
        {
            return int.TryParse(metadata, out pid);
        }

        /// <summary>
        /// A part such as "1" gives 1, while "Web" gives null and false. The parser relies on this
        /// to tell a rollover suffix from a component.
        /// </summary>
        public bool TryRolloverCounter(string metadata, out int? rolloverCounter)
        {
            int counter;
            rolloverCounter = int.TryParse(metadata, out counter) ? counter : new int?();
            return rolloverCounter != null;
        }

        /// <summary>
        /// A missing file, or any exception from the wrapper, returns false with lastWrite left at
        /// DateTime.MinValue.
        /// </summary>
        public bool TryLastWrite(string location, out DateTime lastWrite)
        {
            lastWrite = DateTime.MinValue;

            try
            {
                if (!_fileWrap.Exists(location)) return false;

                lastWrite = _fileWrap.GetLastWriteTime(location);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool TryFileSize(string location, out long byteSize)
        {
            // long.MinValue stays in byteSize when the file is missing or reading fails, so
            // callers must check the return value before using it.
            byteSize = long.MinValue;

            try
            {
                if (!_fileWrap.Exists(location)) return false;

                byteSize = _fileWrap.GetSize(location);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
