/*
 * Stores callbacks that take a string-to-string metadata dictionary and, on request, calls every
 * registered one with the same metadata.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Utilities
{
	public class TestUtilityCallbackContainer
	{
		private readonly ConcurrentBag<Action<IReadOnlyDictionary<string, string>>> _callbacks = new ConcurrentBag<Action<IReadOnlyDictionary<string, string>>>();

		public void RegisterCallback(Action<IReadOnlyDictionary<string, string>> callback)
		{
			_callbacks.Add(callback);
		}

		public void InvokeCallbacks(IReadOnlyDictionary<string, string> metadata)
		{
			foreach (var callback in _callbacks)
			{
				// A callback that throws is swallowed, so the callbacks after it still run.
				try
				{
					callback(metadata);
				}
				catch
				{
					// intentionally empty
				}
			}
		}
	}
}
