namespace DalteNo.Logs.Metadata.Parsers
{
    /// <summary>
    /// Parses the metadata of a log file whose kind is not recognised from its name.
    /// </summary>
    public interface IUnknownFileLogMetadataParser : IFileLogMetadataParser
    {
    }
}
