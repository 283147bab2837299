/*
 * Matches logs whose process id is not among the currently running process ids, so logs of exited
 * processes are selected.
 */
using DalteNo.Wrappers;
using System.Linq;

namespace LanlaTra.Logs.MetadataFilters
{
	public class RunningProcessLogMetadataFilter : IRunningProcessLogMetadataFilter
	{
		private readonly IProcessWrap _processWrap;

		public RunningProcessLogMetadataFilter(IProcessWrap processWrap)
		{
			_processWrap = processWrap;
		}

		public bool IsMatch(ILogMetadata metadata)
		{
			// Logs with no process id always match.
			if (metadata.Pid == null) return true;

			return !_processWrap.GetRunningProcessIds().Contains(metadata.Pid.Value);
		}
	}
}
