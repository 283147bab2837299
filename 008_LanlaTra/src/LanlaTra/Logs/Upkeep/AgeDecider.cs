/*
 * Selects from a log group the entries that match both the age filter and the type filter and are
 * not matched by the running-process filter.
 */
using System.Collections.Generic;
using DalteNo.Logs.Metadata.Filters;

namespace LanlaTra.Logs.Upkeep
{
    using DalteNo.Logs.Metadata;
    public class AgeDecider : IAgeDecider
    {
        readonly ITypeLogMetadataFilter _typeLogMetadataFilter;
        readonly IAgeLogMetadataFilter _ageLogMetadataFilter;
        readonly IRunningProcessLogMetadataFilter _runningProcessLogMetadataFilter;


        public AgeDecider(
            ITypeLogMetadataFilter typeLogMetadataFilter,
            IAgeLogMetadataFilter ageLogMetadataFilter,
            IRunningProcessLogMetadataFilter runningProcessLogMetadataFilter)
        {
            _typeLogMetadataFilter = typeLogMetadataFilter;
            _ageLogMetadataFilter = ageLogMetadataFilter;
            _runningProcessLogMetadataFilter = runningProcessLogMetadataFilter;
        }

        /// <summary>
        /// Each entry must match the age and type filters and must not match the running-process
        /// filter. Results keep the group's order, and an empty group gives an empty list.
        /// </summary>
        public IList<ILogMetadata> DecideFate(ILogGroup logGroup)
        {
            var results = new List<ILogMetadata>();
            foreach (var logMetadata in logGroup.LogMetadata)
            {
                if (!_ageLogMetadataFilter.IsMatch(logMetadata)) continue;
                if (!_typeLogMetadataFilter.IsMatch(logMetadata)) continue;
                // A match here excludes the entry, the reverse of the two checks above.
                if (_runningProcessLogMetadataFilter.IsMatch(logMetadata)) continue;

                results.Add(logMetadata);
            }

            return results;
        }
    }
}
