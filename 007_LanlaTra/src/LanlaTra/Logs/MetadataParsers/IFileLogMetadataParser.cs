/*
 * Builds log metadata from a location and the pieces its file name was split into.
 */
namespace LanlaTra.Logs.MetadataParsers
{
	public interface IFileLogMetadataParser
	{
		ILogMetadata Parse(string location, string[] fileNameParts);
	}
}
