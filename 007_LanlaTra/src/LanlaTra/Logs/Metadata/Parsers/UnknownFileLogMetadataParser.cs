/*
 * Builds metadata for files whose names do not fit a known layout. It ignores the name parts and
 * keeps only the path, last write time and size, with type Unknown and the other fields null.
 */
using DalteNo.Logs;

namespace LanlaTra.Logs.Metadata.Parsers
{
    public class UnknownFileLogMetadataParser : IUnknownFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public UnknownFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        /// <summary>
        /// Return null if missing necessary information.
        /// </summary>
        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // A file that is missing or unreadable gives null, so the provider skips it.
            if (!_metadataMatcher.TryLastWrite(location, out var lastWriteTime))
            {
                return null;
            }

            if (!_metadataMatcher.TryFileSize(location, out var byteSize))
            {
                return null;
            }

            return new LogMetadata(location, null, LoggingType.Unknown, null, null, null, lastWriteTime, byteSize);
        }
    }
}
