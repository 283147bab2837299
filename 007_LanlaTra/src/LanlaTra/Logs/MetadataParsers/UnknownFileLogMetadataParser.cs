/*
 * Builds metadata for log files whose names match no known layout. It ignores the name parts
 * entirely and reads only the last write time and size through the matcher. It returns null if
 * either lookup fails.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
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
            if (!_metadataMatcher.TryLastWrite(location, out var lastWrite))
            {
                return null;
            }

            if (!_metadataMatcher.TryFileSize(location, out var size))
            {
                return null;
            }

            // Only location, last write time and size are set; every field derived from the name
            // is null.
            return new LogMetadata(location,
                                   pid: null,
                                   type: null,
                                   appName: null,
                                   platform: null,
                                   timestamp: null,
                                   rollover: null,
                                   lastWrite,
                                   size);
        }
    }
}
