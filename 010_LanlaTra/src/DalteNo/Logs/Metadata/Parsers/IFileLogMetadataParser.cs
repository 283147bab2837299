/*
 * Parses a file location and its name parts into log metadata.
 */
namespace DalteNo.Logs.Metadata.Parsers
{
    public interface IFileLogMetadataParser
    {
        ILogMetadata Parse(string location, string[] fileNameParts);
    }
}
