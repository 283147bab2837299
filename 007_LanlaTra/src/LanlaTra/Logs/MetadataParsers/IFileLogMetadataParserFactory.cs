/*
 * Chooses a metadata parser to suit a given split file name.
 */
namespace LanlaTra.Logs.MetadataParsers
{
	public interface IFileLogMetadataParserFactory
	{
		IFileLogMetadataParser Create(string[] fileNameParts);
	}
}
