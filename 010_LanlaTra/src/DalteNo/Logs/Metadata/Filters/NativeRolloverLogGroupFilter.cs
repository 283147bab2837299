/*
 * Selects the files of a native log group that exceed the configured number of rollover backups.
 * It considers only Profiler, NativeModuleFx and NativeModuleCore groups and reads the backup
 * limit once, at construction.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;

namespace DalteNo.Logs.Metadata.Filters
{
    public class NativeRolloverLogGroupFilter : INativeRolloverLogGroupFilter
    {
        private readonly int _maxRolloverCount;

        public NativeRolloverLogGroupFilter(IConfiguration config)
        {
            _maxRolloverCount = config.GetIntValue("agent.logger.backups");
        }

        public IEnumerable<ILogMetadata> FindMatches(ILogGroup logGroup)
        {
            // A limit of zero selects nothing, so no files are matched.
            if (_maxRolloverCount == 0)
            {
                return Enumerable.Empty<ILogMetadata>();
            }

            switch (logGroup.LogType)
            {
                case LoggingType.Profiler:
                case LoggingType.NativeModuleFx:
                case LoggingType.NativeModuleCore:
                    break;
                default:
                    return Enumerable.Empty<ILogMetadata>();
            }

            // Orders the oldest rollovers first and keeps Count minus limit minus one of them. For
            // example, 5 files with a limit of 2 give Take(2). When the group holds limit+1 files
            // or fewer, the count is zero or negative and Take returns nothing.
            return logGroup.LogMetadata.OrderBy(i => i.RolloverCount).Take(logGroup.LogMetadata.Count - _maxRolloverCount - 1);
        }
    }
}
