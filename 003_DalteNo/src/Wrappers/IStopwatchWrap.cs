/*
 * StartNew hands out a stopwatch that is already running; Stop halts it, and Elapsed reads the
 * time.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IStopwatchWrap
	{
		void Stop();

		long ElapsedMilliseconds { get; }

		TimeSpan Elapsed { get; }
	}

	public interface IStopwatchWrapFactory
	{
		IStopwatchWrap StartNew();
	}
}
