/*
 * Creates a metadata parser given a file's name parts.
 */
namespace DalteNo.Logs.Metadata.Parsers
{
    public interface IFileLogMetadataParserFactory
    {
        IFileLogMetadataParser Create(string[] fileNameParts);
    }
}
