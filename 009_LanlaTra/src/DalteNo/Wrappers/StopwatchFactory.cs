/*
 * Creates stopwatches that are already running, wrapped behind the IStopwatch interface.
 */
using DalteNo.Logs;
using System.Diagnostics;

namespace DalteNo.Wrappers {
	public class StopwatchFactory : IStopwatchFactory {
		public IStopwatch StartNew() {
			return new StopwatchWrapper(Stopwatch.StartNew());
		}
	}
}
