using System;

namespace DalteNo.Logs.Metadata.Parsers
{
    public class FileLogMetadataParserFactory : IFileLogMetadataParserFactory
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FileLogMetadataParserFactory(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public IFileLogMetadataParser Create(string[] fileNameParts)
        {
            // The guards run in order. A null array hits case null before any Length access, and
            // the length checks ensure fileNameParts[1] exists before the type parse.
            switch (fileNameParts?.Length)
            {
                case null:
                case var _ when fileNameParts.Length < 3:
                case var _ when fileNameParts.Length > 5:
                case var _ when !Enum.TryParse(fileNameParts[1], out LoggingType _):
                    // Only the part count and log type are checked here. A name with a non-numeric
                    // pid still gets the structured parser, whose Parse then returns null.
                    return new UnknownFileLogMetadataParser(_metadataMatcher);
            }

            return new FileLogMetadataParser(_metadataMatcher);
        }
    }
}
