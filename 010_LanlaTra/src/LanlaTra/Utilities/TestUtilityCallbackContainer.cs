using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Utilities
{
    public class TestUtilityCallbackContainer
    {
        /// <summary>
        /// ConcurrentBag allows registrations from several threads at once; the order in which
        /// callbacks are invoked is not defined.
        /// </summary>
        private readonly ConcurrentBag<Action<IReadOnlyDictionary<string, string>>> _callbacks = new ConcurrentBag<Action<IReadOnlyDictionary<string, string>>>();

        /// <summary>
        /// Registers a callback to be invoked when a configuration change is detected. Useful for
        /// unit testing.
        /// </summary>
        /// <param name="callback">Callback to be invoked.</param>
        public void RegisterCallback(Action<IReadOnlyDictionary<string, string>> callback)
        {
            _callbacks.Add(callback);
        }

        public void InvokeCallbacks(IReadOnlyDictionary<string, string> metadata)
        {
            // The bag enumerates a snapshot, so no lock
            // is kept around _callbacks during this iteration
            foreach (var callback in _callbacks)
            {
                // Exceptions from a callback are swallowed so the remaining callbacks still run.
                try
                {
                    callback(metadata);
                }
                catch
                {
                }
            }
        }
    }
}
