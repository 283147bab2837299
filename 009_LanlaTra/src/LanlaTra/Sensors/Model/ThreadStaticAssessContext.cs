/*
 * Holds per-thread assess state: the trace map, the input sources and the propagator-scope flag
 * live in thread-static fields, so every instance on a thread shares them and other threads never
 * see them. Event ids come from a counter that belongs to the instance.
 */
namespace LanlaTra.Sensors.Model
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using DalteNo.TeamServerMessages.Finding.Event;

    public class ThreadStaticAssessContext : IAssessContext
    {
        /// <summary>
        /// Null on any thread that has not called SetTraceMapOnCurrentThread.
        /// </summary>
        [ThreadStatic]
        private static ITraceMap traceMap;

        [ThreadStatic]
        private static ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources;

        [ThreadStatic]
        private static bool isInsidePropagatorScope = false;

        /// <summary>
        /// Shared by every thread that uses this instance. Interlocked.Increment returns the new
        /// value, so the first id is 2, then 3.
        /// </summary>
        private long currentEventId = 1;

        public ITraceMap TraceMap { get => traceMap; private set => traceMap = value; }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get => inputSources; private set => inputSources = value; }

        public bool IsInsidePropagatorScope { get => isInsidePropagatorScope; set => isInsidePropagatorScope = value; }

        public long GetNewEventId()
        {
            return Interlocked.Increment(ref this.currentEventId);
        }

        public void SetTraceMapOnCurrentThread(ITraceMap traceMap)
        {
            this.TraceMap = traceMap;
        }

        public void SetInputSourcesOnCurrentThread(ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources)
        {
            this.InputSources = inputSources;
        }
    }
}
