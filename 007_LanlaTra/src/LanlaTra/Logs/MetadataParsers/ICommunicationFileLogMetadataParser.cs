namespace LanlaTra.Logs.MetadataParsers
{
    /// <summary>
    /// Reads the metadata from the name of a communication log file.
    /// </summary>
    public interface ICommunicationFileLogMetadataParser : IFileLogMetadataParser
    {
    }
}
