using System;
using System.Diagnostics;

namespace DalteNo.Wrappers
{
	public class StopwatchWrap : IStopwatchWrap
	{
		private readonly Stopwatch _stopwatch;

		public StopwatchWrap(Stopwatch stopwatch)
		{
			_stopwatch = stopwatch;
		}

		public void Stop() => _stopwatch.Stop();

		public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

		public TimeSpan Elapsed => _stopwatch.Elapsed;
	}

	public class StopwatchWrapFactory : IStopwatchWrapFactory
	{
		public IStopwatchWrap StartNew()
		{
			return new StopwatchWrap(Stopwatch.StartNew());
		}
	}
}
