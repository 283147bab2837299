/*
 * Groups log metadata by log type, unique ID and PID. Each Add does a linear search for a group
 * with the same key; if none matches, a new group seeded with the metadata is appended. Groups are
 * enumerated in the order they were created.
 */
using DalteNo.Logs;
using System.Collections.Generic;

namespace LanlaTra.Logs.Metadata
{
    public class LogGroupCollection : ILogGroupCollection
    {
        /// <summary>
        /// Counts groups, not metadata entries.
        /// </summary>
        public int Count { get; private set; }

        private readonly List<ILogGroup> _logGroups = new List<ILogGroup>();

        public void Add(ILogMetadata metadata)
        {
            bool added = false;

            foreach (var logGroup in _logGroups)
            {
                var loggingCondition = logGroup.LogType == metadata.LogType &&
                    logGroup.UniqueId == metadata.UniqueId &&
                    logGroup.Pid == metadata.Pid;

                if (loggingCondition)
                {
                    logGroup.Add(metadata);
                    added = true;
                    // Keys are unique across groups, so the first match is the only match.
                    break;
                }
            }

            if (!added)
            {
                _logGroups.Add(new LogGroup(metadata));
                // Count goes up only when a group is created.
                Count++;
            }
        }

        public IEnumerator<ILogGroup> GetEnumerator()
        {
            return _logGroups.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
