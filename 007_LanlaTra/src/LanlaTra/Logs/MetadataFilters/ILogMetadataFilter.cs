/*
 * A predicate on log metadata; IsMatch returns true for each log the filter selects.
 */
namespace LanlaTra.Logs.MetadataFilters
{
	public interface ILogMetadataFilter
	{
		bool IsMatch(ILogMetadata metadata);
	}
}
