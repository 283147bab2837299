/*
 * Turns file-name parts and file-system facts into typed values for the parsers. Each method
 * reports success through its return value and puts the result in an out parameter. None of them
 * throws: the file checks catch any exception and report failure. On failure the out value is a
 * placeholder, so callers must check the return value first.
 */
using DalteNo.Logs;
using DalteNo.Wrappers;
using System;

namespace LanlaTra.Logs.Metadata
{
    public class LogMetadataMatcher : IMetadataMatcher
    {
        private readonly IFileWrap _fileWrap;

        public LogMetadataMatcher(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        public bool TryString(string metadata, out string value)
        {
            // Both null and empty text fail, and value is then the empty string.
            if (string.IsNullOrEmpty(metadata))
            {
                value = string.Empty;
                return false;
            }

            value = metadata;
            return true;
        }

        public bool TryLogType(string metadata, out LoggingType logType)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric text.
            return Enum.TryParse(metadata, out logType);
        }

        public bool TryPid(string metadata, out int pid)
        {
            // int.TryParse accepts a leading sign and surrounding whitespace, so " -5" gives -5.
            return int.TryParse(metadata, out pid);
        }

        public bool TryRolloverCounter(string metadata, out int? rolloverCounter)
        {
            // For example, "3" gives 3, while "app" gives null and returns false.
            rolloverCounter = int.TryParse(metadata, out var result) ? result : (int?)null;
            return rolloverCounter.HasValue;
        }

        public bool TryLastWrite(string location, out DateTime lastWrite)
        {
            lastWrite = DateTime.MinValue;

            try
            {
                // A missing file returns false with lastWrite left at DateTime.MinValue.
                if (!_fileWrap.Exists(location))
                {
                    return false;
                }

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
            // long.MinValue is what callers see on failure, so it must never be read as a real
            // size.
            byteSize = long.MinValue;

            try
            {
                if (!_fileWrap.Exists(location))
                {
                    return false;
                }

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
