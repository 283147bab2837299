/*
 * Collects log metadata into groups that share LogType, UniqueId and Pid, and enumerates the
 * groups in the order they were created.
 */
using System.Collections;
using System.Collections.Generic;

namespace DalteNo.Logs.Metadata
{
    public class LogGroupCollection : ILogGroupCollection
    {
        private readonly List<ILogGroup> _logGroups = new List<ILogGroup>();

        /// <summary>
        /// Counts groups, not metadata entries, and grows only when a new group is created.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Searches linearly, and the first group whose LogType, UniqueId and Pid all equal the
        /// metadata's receives it. With no match, a new group is started from the metadata.
        /// </summary>
        public void Add(ILogMetadata metadata)
        {
            var isGroupFound = false;
            foreach (var group in _logGroups)
            {
                if (group.LogType != metadata.LogType) continue;
                if (group.UniqueId != metadata.UniqueId) continue;
                if (group.Pid != metadata.Pid) continue;

                isGroupFound = true;
                group.Add(metadata);
                break;
            }

            if (isGroupFound) return;

            _logGroups.Add(new LogGroup(metadata));
            Count += 1;
        }

        public IEnumerator<ILogGroup> GetEnumerator()
        {
            return _logGroups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
