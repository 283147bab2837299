namespace DalteNo.Logs.Metadata.Filters
{
    /// <summary>
    /// Picks the entries of a log group that native log rollover may remove.
    /// </summary>
    public interface INativeRolloverLogGroupFilter : ILogGroupFilter
    {
    }
}
