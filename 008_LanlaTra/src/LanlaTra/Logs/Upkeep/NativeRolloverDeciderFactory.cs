/*
 * Builds NativeRolloverDecider instances that share the type filter and the rollover group filter,
 * with a running-process filter requested anew for each one.
 */
using DalteNo.Logs.Metadata.Filters;

namespace LanlaTra.Logs.Upkeep
{
    public class NativeRolloverDeciderFactory : INativeRolloverDeciderFactory
    {
        private readonly ITypeLogMetadataFilter _typeLogMetadataFilter;
        /// <summary>
        /// Takes the concrete RunningProcessLogMetadataFilterFactory class, where AgeDeciderFactory
        /// takes an interface.
        /// </summary>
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

        /// <summary>
        /// Calls the running-process factory on each Create, so each decider is built with whatever
        /// filter the factory returns at that moment.
        /// </summary>
        public INativeRolloverDecider Create()
        {
            return new NativeRolloverDecider(_typeLogMetadataFilter, _runningProcessLogMetadataFilterFactory.Create(),
                _rolloverLogGroupFilter);
        }
    }
}
