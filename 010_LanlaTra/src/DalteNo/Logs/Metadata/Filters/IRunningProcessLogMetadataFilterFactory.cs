/*
 * Factory whose Create returns an IRunningProcessLogMetadataFilter instance.
 */
namespace DalteNo.Logs.Metadata.Filters
{
    public interface IRunningProcessLogMetadataFilterFactory
    {
        IRunningProcessLogMetadataFilter Create();
    }
}
