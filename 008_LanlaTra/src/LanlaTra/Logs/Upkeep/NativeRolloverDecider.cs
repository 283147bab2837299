/*
 * Selects from a log group the entries picked by the native rollover group filter. It keeps those
 * the type filter matches and the running-process filter does not. Unlike AgeDecider, it applies
 * no age check.
 */
using System.Collections.Generic;
using DalteNo.Logs.Metadata.Filters;

namespace LanlaTra.Logs.Upkeep
{
    using DalteNo.Logs.Metadata;
    public class NativeRolloverDecider : INativeRolloverDecider
    {
        private readonly ITypeLogMetadataFilter _typeLogMetadataFilter;
        private readonly IRunningProcessLogMetadataFilter _runningProcessLogMetadataFilter;
        private readonly INativeRolloverLogGroupFilter _rolloverLogGroupFilter;

        public NativeRolloverDecider(
            ITypeLogMetadataFilter typeLogMetadataFilter,
            IRunningProcessLogMetadataFilter runningProcessLogMetadataFilter,
            INativeRolloverLogGroupFilter rolloverLogGroupFilter)
        {
            _typeLogMetadataFilter = typeLogMetadataFilter;
            _runningProcessLogMetadataFilter = runningProcessLogMetadataFilter;
            _rolloverLogGroupFilter = rolloverLogGroupFilter;
        }

        public IList<ILogMetadata> DecideFate(ILogGroup logGroup)
        {
            var results = new List<ILogMetadata>();
            // Candidates come from FindMatches on the whole group, not from the group's own list.
            // The group filter therefore decides which entries are considered at all.
            foreach (var logMetadata in _rolloverLogGroupFilter.FindMatches(logGroup))
            {
                if (!_typeLogMetadataFilter.IsMatch(logMetadata)) continue;

                if (_runningProcessLogMetadataFilter.IsMatch(logMetadata)) continue;

                results.Add(logMetadata);
            }

            return results;
        }
    }
}
