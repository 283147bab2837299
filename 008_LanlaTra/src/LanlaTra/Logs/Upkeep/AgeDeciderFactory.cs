/*
 * Builds AgeDecider instances that share one type filter and one age filter, while each gets a
 * running-process filter requested from the factory at creation.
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

        /// <summary>
        /// The running-process filter factory is asked for a filter on every Create call, not once
        /// when this factory is built.
        /// </summary>
        public IAgeDecider Create()
        {
            return new AgeDecider(
                _typeLogMetadataFilter,
                _ageLogMetadataFilter,
                _runningProcessLogMetadataFilterFilterFactory.Create());
        }
    }
}
