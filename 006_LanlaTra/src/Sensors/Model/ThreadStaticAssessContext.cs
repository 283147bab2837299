using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// Contains common assess data needed for bundling an event DTM into a Finding
    /// </summary>
    public class ThreadStaticAssessContext : IAssessContext
    {
        /// <summary>
        /// Every event ID handed out is 2 or more, because the counter starts at 1 and is
        /// incremented before it is returned.
        /// </summary>
        private long _eventId = 1; // Start at 1 since 0 is reserved for not initialized events

        /// <summary>
        /// Gets or sets the active <see cref="ITraceMap"/>.
        /// </summary>
        [ThreadStatic] private static ITraceMap _traceMap;

        /// <summary>
        /// Gets the active <see cref="ITraceMap"/>.
        /// </summary>
        public ITraceMap TraceMap { get => _traceMap; private set => _traceMap = value; }

        /// <summary>
        /// Map of tagged reflected object/parameter of the current request
        /// </summary>
        [ThreadStatic] private static ConcurrentDictionary<InputOriginSourceType, List<string>> _inputSources;
        /// <summary>
        /// The field is thread-static, so each thread sees only the sources it set itself; a thread
        /// that never called the setter reads null.
        /// </summary>
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get => _inputSources; private set => _inputSources = value; }

        [ThreadStatic] private static bool _isInsidePropagatorScope;
        /// <summary>
        /// Per-thread flag; setting it on one thread has no effect on others.
        /// </summary>
        public bool IsInsidePropagatorScope { get => _isInsidePropagatorScope; set => _isInsidePropagatorScope = value; }

        /// <summary>
        /// Gets a new unique id for the current request context 
        /// </summary>
        /// <returns>A new unique id for the current request context </returns>
        public long GetNewEventId()
        {
            // increment is a thread safe way to get a new eventID
            return System.Threading.Interlocked.Increment(ref _eventId);
        }

        /// <summary>
        /// Stores into a thread-static field, so the map is visible only to code running on the
        /// calling thread.
        /// </summary>
        public void SetTraceMapOnCurrentThread(ITraceMap traceMap)
        {
            TraceMap = traceMap;
        }

        public void SetInputSourcesOnCurrentThread(ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources)
        {
            InputSources = inputSources;
        }
    }
}
