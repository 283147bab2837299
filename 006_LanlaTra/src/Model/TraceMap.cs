using DalteNo;
using LanlaTra.Model.Trace;
using System;

namespace LanlaTra.Model
{
    /// <summary>
    /// Wraps a weak table from tracked objects to their traces, so an entry never keeps its key
    /// alive.
    /// </summary>
    public class TraceMap
    {
        private IObjectWeakTable<object, AssessTrace> _traceMap;

        public TraceMap(IObjectWeakTable<object, AssessTrace> traceMap)
        {
            _traceMap = traceMap;
        }

        /// <summary>
        /// Adds the specified 'key' and 'trace' to 'traceMap'
        /// if 'traceMap' doesn't already contain 'key'
        /// </summary>
        public void Add(object key, AssessTrace trace)
        {
            // The table throws ArgumentException when the key is already present; swallowing it
            // keeps the first trace and makes Add a no-op on duplicates.
            try
            {
                _traceMap.Add(key, trace);
            }
            catch (ArgumentException)
            {
            }
        }

        public void AddOrReplace(object key, AssessTrace trace)
        {
            // GetValue inserts 'trace' only when the key is absent, so a reference-equal result
            // means it was just added and nothing more is needed.
            AssessTrace current = _traceMap.GetValue(key, t => trace);
            
            // using ObjectWeakTable as TraceMap, value is set only when it doesn't already exist,
            // so this has to check to see that the values are different and then remove/add
            if (!ReferenceEquals(trace, current))
            {
                // Re-adds only when Remove succeeded; if the entry vanished in between, the new
                // trace is not stored.
                if (Remove(key))
                    Add(key, trace);
            }
        }
        
        public bool TryGetValue(object key, out AssessTrace trace)
        {
            // A null key returns false here instead of reaching the table.
            if (key != null)
                return _traceMap.TryGetValue(key, out trace);

            trace = null;
            return false;
        }

        /// <summary>
        /// Removes the specified key from the TraceMap, returns
        /// true if a key was removed
        /// </summary>
        public bool Remove(object key)
        {
            return _traceMap.Remove(key);
        }

        public bool IsTracked(object key) // n.b.: key may be null
        {
            AssessTrace trace;
            return TryGetValue(key, out trace);
        }
    }
}
