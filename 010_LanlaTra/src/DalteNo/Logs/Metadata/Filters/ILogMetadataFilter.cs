/*
 * Tests whether a single log metadata entry matches.
 */
namespace DalteNo.Logs.Metadata.Filters
{
    public interface ILogMetadataFilter
    {
        bool IsMatch(ILogMetadata metadata);
    }
}
