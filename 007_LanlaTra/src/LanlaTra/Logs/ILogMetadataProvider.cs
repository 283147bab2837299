/*
 * Returns metadata for the logs found at the given location, as an array.
 */
namespace LanlaTra.Logs
{
	public interface ILogMetadataProvider
	{
		ILogMetadata[] GetLogMetadata(string location);
	}
}
