/*
 * Matches log metadata whose process is no longer running, asking the process wrapper once per pid
 * and caching the answer for the life of the filter instance.
 */
using System.Collections.Generic;
using DalteNo.Wrappers;

namespace DalteNo.Logs.Metadata.Filters
{
    public class RunningProcessLogMetadataFilter : IRunningProcessLogMetadataFilter
    {
        private readonly IProcessWrap _processWrap;
        /// <summary>
        /// Maps each pid to whether its process was found running, so a process that exits after
        /// the first check still counts as running for this instance.
        /// </summary>
        private readonly Dictionary<int, bool> _processIdCache = new Dictionary<int, bool>();

        public RunningProcessLogMetadataFilter(IProcessWrap processWrap)
        {
            _processWrap = processWrap;
        }

        public bool IsMatch(ILogMetadata metadata)
        {
            var pid = metadata.Pid;
            if (pid == null)
            {
                // Metadata with no pid cannot be tied to a process, so it always matches.
                return true;
            }

            if (_processIdCache.TryGetValue(pid.Value, out var isKeep))
            {
                return !isKeep;
            }

            // A using block skips Dispose when the wrapper returns null, so a missing process does
            // not throw here.
            using (var process = _processWrap.GetProcessById(pid.Value))
            {
                _processIdCache.Add(pid.Value, process != null);
                return process == null;
            }
        }
    }
}
