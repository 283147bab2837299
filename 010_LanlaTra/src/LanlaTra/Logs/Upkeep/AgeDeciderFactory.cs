/*
 * Creates a new AgeDecider on each Create call. Every decider shares the type and age filters
 * given to the constructor, but gets a running-process filter newly made by its own factory.
 */
using DalteNo.Logs.Metadata.Filters;

namespace LanlaTra.Logs.Upkeep
{
    public class AgeDeciderFactory : IAgeDeciderFactory
    {
        private readonly ITypeLogMetadataFilter _typeLogMetadataFilter;
        private readonly IAgeLogMetadataFilter _ageLogMetadataFilter;
        private readonly IRunningProcessLogMetadataFilterFactory _runningProcessLogMetadataFilterFilterFactory;

        public AgeDeciderFactory(
            ITypeLogMetadataFilter typeLogMetadataFilter,
            IAgeLogMetadataFilter ageLogMetadataFilter,
            IRunningProcessLogMetadataFilterFactory runningProcessLogMetadataFilterFilterFactory)
        {
            _typeLogMetadataFilter = typeLogMetadataFilter;
            _ageLogMetadataFilter = ageLogMetadataFilter;
            _runningProcessLogMetadataFilterFilterFactory = runningProcessLogMetadataFilterFilterFactory;
        }

        public IAgeDecider Create()
        {
            // The running-process filter factory is called here rather than in the constructor, so
            // no two deciders share that filter.
            return new AgeDecider(_typeLogMetadataFilter, _ageLogMetadataFilter, _runningProcessLogMetadataFilterFilterFactory.Create());
        }
    }
}
