/*
 * Holds traces in two thread-safe stores: one keyed by object, one keyed by a long value; the
 * long-keyed store can be queried for membership.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;

namespace LanlaTra.Sensors.Model
{
    public class TraceMap : ITraceMap
    {
        /// <summary>
        /// Keys are matched by reference and held weakly, so an entry goes away once its key object
        /// is garbage-collected.
        /// </summary>
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;

        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;

        private readonly ILoggingExtensions _extensions;

        public TraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
            _extensions = extensions;
        }

        public bool IsIntPinTracked(long intPinKey)
        {
            // Only tests presence; the stored trace is discarded.
            return _intPinTraceMap.TryGetValue(intPinKey, out _);
        }
    }
}
