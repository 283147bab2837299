/*
 * A log metadata filter that also exposes its age limit in milliseconds.
 */
namespace LanlaTra.Logs.MetadataFilters
{
	public interface IAgeLogMetadataFilter : ILogMetadataFilter
	{
		int MaximumLogAgeMs { get; }
	}
}
