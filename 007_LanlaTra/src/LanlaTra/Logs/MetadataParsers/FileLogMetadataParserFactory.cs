/*
 * Chooses the metadata parser for a log file from the parts of its name, already split on '_'.
 * Create checks the first part in order: 'Module', 'Profiler' and 'Security' must match whole,
 * ignoring case, and a first part ending in 'NativeModule' picks the native parser. Any other
 * first part, and a null or empty array, gets the unknown parser. Module names are narrowed
 * further by their last part, and every parser built here shares the factory's single matcher
 * instance.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class FileLogMetadataParserFactory : IFileLogMetadataParserFactory
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FileLogMetadataParserFactory(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        /// <summary>
        /// Each call builds a new parser, and no branch returns null. Because of the check order, a
        /// first part of exactly 'NativeModule' is not equal to 'Module' and is caught by the
        /// suffix test instead.
        /// </summary>
        public IFileLogMetadataParser Create(string[] fileNameParts)
        {
            if (fileNameParts == null ||
                fileNameParts.Length <= 0)
            {
                return new UnknownFileLogMetadataParser(_metadataMatcher);
            }

            var firstPart = fileNameParts[0];

            if (string.Equals("Module", firstPart, System.StringComparison.OrdinalIgnoreCase))
            {
                return GetSpecificModuleParser(fileNameParts);
            }

            if (string.Equals("Profiler", firstPart, System.StringComparison.OrdinalIgnoreCase))
            {
                return new ProfilerFileLogMetadataParser(_metadataMatcher);
            }

            if (string.Equals("Security", firstPart, System.StringComparison.OrdinalIgnoreCase))
            {
                return new SecurityFileLogMetadataParser(_metadataMatcher);
            }

            if (firstPart.EndsWith("NativeModule", System.StringComparison.OrdinalIgnoreCase))
            {
                return new NativeModuleFileLogMetadataParser(_metadataMatcher);
            }

            return new UnknownFileLogMetadataParser(_metadataMatcher);
        }

        /// <summary>
        /// With a single part such as ['Module'], the last part is 'Module' itself, so the generic
        /// module parser is returned.
        /// </summary>
        private IFileLogMetadataParser GetSpecificModuleParser(string[] fileNameParts)
        {
            // We want to take the last portion of the log file name after it is split by '_' 
            var thirdPart = fileNameParts[fileNameParts.Length - 1];

            if (string.Equals("Findings", thirdPart, System.StringComparison.OrdinalIgnoreCase))
            {
                return new FindingsFileLogMetadataParser(_metadataMatcher);
            }

            if (string.Equals("Communication", thirdPart, System.StringComparison.OrdinalIgnoreCase))
            {
                return new CommunicationFileLogMetadataParser(_metadataMatcher);
            }

            return new ModuleFileLogMetadataParser(_metadataMatcher);
        }
    }
}
