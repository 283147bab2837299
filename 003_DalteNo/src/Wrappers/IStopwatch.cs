/*
 * Reads elapsed time, and pairs that with a factory whose StartNew returns a stopwatch.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IStopwatch
	{
		long ElapsedMilliseconds { get; }
		TimeSpan Elapsed { get; }
	}
	
	public interface IStopwatchFactory
	{
		IStopwatch StartNew();
	}
}
