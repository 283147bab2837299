using LanlaTra.Logs.MetadataParsers;

namespace LanlaTra.Logs.MetadataParsers.Contracts
{
    /// <summary>
    /// Reads the metadata from the name of a findings log file.
    /// </summary>
    public interface IFindingsFileLogMetadataParser : IFileLogMetadataParser
    {
    }

    /// <summary>
    /// Reads the metadata from the name of a module log file.
    /// </summary>
    public interface IModuleFileLogMetadataParser : IFileLogMetadataParser
    {
    }

    /// <summary>
    /// Reads the metadata from the name of a native module log file.
    /// </summary>
    public interface INativeModuleFileLogMetadataParser : IFileLogMetadataParser
    {
    }

    /// <summary>
    /// Reads the metadata from the name of a profiler log file.
    /// </summary>
    public interface IProfilerFileLogMetadataParser : IFileLogMetadataParser
    {
    }

    /// <summary>
    /// Reads the metadata from the name of a security log file.
    /// </summary>
    public interface ISecurityFileLogMetadataParser : IFileLogMetadataParser
    {
    }

    /// <summary>
    /// Reads the metadata from the name of an unrecognised log file.
    /// </summary>
    public interface IUnknownFileLogMetadataParser : IFileLogMetadataParser
    {
    }
}
