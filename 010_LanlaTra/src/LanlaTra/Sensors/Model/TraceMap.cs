/*
 * Keeps two trace lookups: one keyed by object identity in a ConditionalWeakTable, whose entries
 * do not keep their keys alive, and one keyed by a long pin key in a ConcurrentDictionary. Only
 * the pin-key lookup is queried here.
 */
using System.Runtime.CompilerServices;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;
using LanlaTra.Sensors.Utilities;
using System.Collections.Concurrent;

namespace LanlaTra.Sensors.Model {
    public class TraceMap : ITraceMap {
        /// <summary>
        /// Keys compare by reference, and an entry goes away once its key object is collected.
        /// </summary>
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        
        /// <summary>
        /// Map of int pin key to trace.
        /// </summary>
        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;

        private readonly ILoggingExtensions _extensions;

        public TraceMap(ILoggingExtensions extensions) {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            // A concurrent dictionary lets IsIntPinTracked run on many threads at once without
            // locking.
            _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
            _extensions = extensions;
        }
        
        /// <summary>
        /// Only presence matters; the stored trace is discarded.
        /// </summary>
        public bool IsIntPinTracked(long intPinKey) {
            return _intPinTraceMap.TryGetValue(intPinKey, out _);
        }
    }
}
