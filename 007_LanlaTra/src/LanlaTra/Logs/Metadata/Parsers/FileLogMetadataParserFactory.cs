/*
 * Chooses the parser for a file name. Names of three to five parts whose second part parses as a
 * LoggingType go to the full parser, and every other name goes to the parser that uses only file
 * facts.
 */
using DalteNo.Logs;
using System;

namespace LanlaTra.Logs.Metadata.Parsers
{
    public class FileLogMetadataParserFactory : IFileLogMetadataParserFactory
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FileLogMetadataParserFactory(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        /// <summary>
        /// Create the appropriate parser based on the file name parts.
        /// </summary>
        public IFileLogMetadataParser Create(string[] fileNameParts)
        {
            // The null and length checks run first, so fileNameParts[1] is read only when it
            // exists.
            if (fileNameParts != null &&
                fileNameParts.Length <= 5 &&
                fileNameParts.Length >= 3 &&
                Enum.TryParse(fileNameParts[1], out LoggingType _))
            {
                // If this parser later returns null, the file is skipped; nothing falls back to
                // the other parser.
                return new FileLogMetadataParser(_metadataMatcher);
            }
            return new UnknownFileLogMetadataParser(_metadataMatcher);
        }
    }
}
