/*
 * Metadata filter that also exposes a maximum log age in milliseconds.
 */
namespace DalteNo.Logs.Metadata.Filters
{
    public interface IAgeLogMetadataFilter : ILogMetadataFilter
    {
        public long MaximumLogAgeMs { get; }
    }
}
