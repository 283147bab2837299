using LanlaTra.Model.Trace;
using LanlaTra.Utilities;
using System;
using System.Runtime.CompilerServices;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// A map used to store and retrieve traces by reference.
    /// 
    /// Uses a <see cref="ConditionalWeakTable{TKey, TValue}"/> internally.
    /// </summary>
    public class TraceMap : ITraceMap
    {
        /// <summary>
        /// Keys are held weakly, so an entry vanishes once its key object is collected, and lookups
        /// match by reference rather than by Equals.
        /// </summary>
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ILoggingExtensions _extensions;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceMap" /> class.
        /// </summary>
        /// <param name="traceMap">The table holding the traces.</param>
        /// <param name="extensions">The logging extensions used to log added traces.</param>
        public TraceMap(ConditionalWeakTable<object, AssessTrace> traceMap, ILoggingExtensions extensions)
        {
            _traceMap = traceMap;
            _extensions = extensions;
        }

        /// <summary>
        /// Attempts to add a whole object along with its trace to the table using the given key.
        /// 
        /// Unlike <see cref="AddOrReplace(object, AssessTrace)"/>, this method requires an existing mapping for neither the key (source value) nor the
        /// trace (destination value). This means there are no siblings or abandoned traces as with the latter implementation.
        /// </summary>
        /// <param name="key">The key to be added.</param>
        /// <param name="trace">The trace to be added.</param>
        public void Add(object key, AssessTrace trace)
        {
            try
            {
                // ConditionalWeakTable.Add throws ArgumentException if the key already exists;
                // when that happens the trace is neither stored nor logged.
                _traceMap.Add(key, trace);
                _extensions.LogTrace(trace);
            }
            catch (ArgumentException) {} // Ignore race condition. Not a problem because code propagation is idempotent.
        }

        /// <summary>
        /// Adds or replaces the key's previous trace with the given value.
        /// 
        /// If the key had no trace, the given trace is stored for it. If the key had a different trace, that trace is removed and the given trace
        /// is added in its place. If the key already maps to the same trace instance, nothing changes.
        /// 
        /// This method provides no guarantees about sibling or abandoned traces.
        /// </summary>
        /// <param name="key">The key to be added.</param>
        /// <param name="trace">The trace to be added.</param>
        public void AddOrReplace(object key, AssessTrace trace)
        {
            // GetValue inserts the new trace when the key is absent and returns it, so an
            // identical reference means the add has already happened.
            AssessTrace previousTrace = _traceMap.GetValue(key, t => trace);
            if (trace != previousTrace) // Previous trace and current trace are NOT identical: safe to replace.
            {
                // Between Remove and Add another thread can insert first, in which case the Add is
                // quietly dropped and that thread's trace is kept. If Remove returns false,
                // nothing is replaced.
                if (Remove(key))
                {
                    Add(key, trace);
                }
            }
            
        }

        /// <summary>
        /// Attempts to retrieve a trace from the table by the key's reference.
        /// </summary>
        /// <param name="key">The key whose corresponding trace to get.</param>
        /// <param name="trace">The trace stored in the table.</param>
        /// <returns><c>true</c> if the key only has been found in the collection, or <c>false</c> otherwise.</returns>
        public bool TryGetValue(object key, out AssessTrace trace)
        {
            // ConditionalWeakTable rejects null keys, so a null key is reported as "not found"
            // instead.
            if (key == null)
            {
                trace = null;
                return false;
            }

            return _traceMap.TryGetValue(key, out trace);
        }

        /// <summary>
        /// Removes the specified key and the value associated with it from this instance.
        /// </summary>
        /// <param name="key">The key to remove.</param>
        /// <returns><c>true</c> if the key was successfully removed.</returns>
        public bool Remove(object key) => _traceMap.Remove(key);

        /// <summary>
        /// Determines whether the specified object has a row in the map.
        /// </summary>
        /// <param name="key">The object to find.</param>
        /// <returns><c>true</c> if the object has a row in the map; otherwise, <c>false</c>.</returns>
        public bool IsTracked(object key) => TryGetValue(key, out _);
    }
}
