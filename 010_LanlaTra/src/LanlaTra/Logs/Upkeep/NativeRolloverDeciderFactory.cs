/*
 * Creates a new NativeRolloverDecider on each Create call. The type filter and rollover log-group
 * filter held since construction are shared by every decider. The running-process filter comes
 * fresh from the concrete RunningProcessLogMetadataFilterFactory.
 */
using DalteNo.Logs.Metadata.Filters;

namespace LanlaTra.Logs.Upkeep
{
    public class NativeRolloverDeciderFactory : INativeRolloverDeciderFactory
    {
        private readonly ITypeLogMetadataFilter _typeLogMetadataFilter;
        private readonly RunningProcessLogMetadataFilterFactory _runningProcessLogMetadataFilterFactory;
        private readonly INativeRolloverLogGroupFilter _rolloverLogGroupFilter;

        public NativeRolloverDeciderFactory(
            ITypeLogMetadataFilter typeLogMetadataFilter,
            RunningProcessLogMetadataFilterFactory runningProcessLogMetadataFilterFactory,
            INativeRolloverLogGroupFilter rolloverLogGroupFilter)
        {
            _typeLogMetadataFilter = typeLogMetadataFilter;
            _runningProcessLogMetadataFilterFactory = runningProcessLogMetadataFilterFactory;
            _rolloverLogGroupFilter = rolloverLogGroupFilter;
        }

        public INativeRolloverDecider Create()
        {
            // The filter factory's Create runs once per decider, so a running-process filter is
            // never reused across deciders.
            return new NativeRolloverDecider(_typeLogMetadataFilter, _runningProcessLogMetadataFilterFactory.Create(), _rolloverLogGroupFilter);
        }
    }
}
