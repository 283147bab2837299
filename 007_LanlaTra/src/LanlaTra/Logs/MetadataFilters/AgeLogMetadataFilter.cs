/*
 * Matches logs last written at least the configured age limit ago; the limit is read once, at
 * construction.
 */
using DalteNo.Configurations;
using DalteNo.Wrappers;

namespace LanlaTra.Logs.MetadataFilters
{
	public class AgeLogMetadataFilter : IAgeLogMetadataFilter
	{
		private readonly IClockWrap _clockWrap;

		public int MaximumLogAgeMs { get; }

		public AgeLogMetadataFilter(IClockWrap clockWrap, IConfiguration configuration)
		{
			_clockWrap = clockWrap;

			MaximumLogAgeMs = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
		}

		public bool IsMatch(ILogMetadata metadata)
		{
			// A null LastWrite makes the difference null and the comparison false, so such logs
			// never match; e.g. limit 3,600,000 with last write two hours ago gives 7,200,000 and
			// matches.
			return (_clockWrap.Now() - metadata.LastWrite)?.TotalMilliseconds >= MaximumLogAgeMs;
		}
	}
}
