/*
 * Builds metadata for files whose names do not follow the structured pattern, using only the
 * file's last-write time and size. The name parts are ignored.
 */
using System;
using LanlaTra.Logs.Metadata;

namespace DalteNo.Logs.Metadata.Parsers
{
    public class UnknownFileLogMetadataParser : IUnknownFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public UnknownFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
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

            // Pid, component, unique id and rollover stay null and the type is Unknown. The
            // running-process filter therefore always matches these entries, since their pid is
            // null.
            return new LogMetadata(
                location,
                null,
                LoggingType.Unknown,
                null,
                null,
                null,
                modified,
                size);
        }
    }
}
