namespace DalteNo.Logs.Metadata.Filters
{
    /// <summary>
    /// Matches log entries written by a process that is still running.
    /// </summary>
    public interface IRunningProcessLogMetadataFilter : ILogMetadataFilter
    {
    }
}
