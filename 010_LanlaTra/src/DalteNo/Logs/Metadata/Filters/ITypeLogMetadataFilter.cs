namespace DalteNo.Logs.Metadata.Filters
{
    /// <summary>
    /// Matches log entries by the type of log they belong to.
    /// </summary>
    public interface ITypeLogMetadataFilter : ILogMetadataFilter
    {
    }
}
