namespace LanlaTra.Product.Assess
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// The lookups of the struct dataflow trace map: objects are keyed by reference as in TraceMap,
    /// a boxed long is the pin key of a tracked struct (its own map), and a pin key with a tracked
    /// span also has the span's backing array.
    /// </summary>
    public partial class StructDataflowTraceMap
    {
        public void Add(object key, AssessTrace trace)
        {
            if (key is long intPinKey)
            {
                if (_intPinTraceMap.TryAdd(intPinKey, trace))
                {
                    _extensions.LogTrace(trace);
                }

                return;
            }

            try
            {
                // As in TraceMap, an existing entry is kept.
                _traceMap.Add(key, trace);
                _extensions.LogTrace(trace);
            }
            catch (ArgumentException)
            {
            }
        }

        public void AddOrReplace(object key, AssessTrace trace)
        {
            if (key is long intPinKey)
            {
                _intPinTraceMap[intPinKey] = trace;
                _extensions.LogTrace(trace);
                return;
            }

            _traceMap.Remove(key);
            Add(key, trace);
        }

        public bool IsTracked(object key)
        {
            return TryGetValue(key, out _);
        }

        public bool Remove(object key)
        {
            if (key is long intPinKey)
            {
                return _intPinTraceMap.TryRemove(intPinKey, out _);
            }

            return _traceMap.Remove(key);
        }

        public bool TryGetValue(object key, [NotNullWhen(true)] out AssessTrace? trace)
        {
            if (key is long intPinKey)
            {
                return TryGetValue(intPinKey, out trace);
            }

            if (key != null && _traceMap.TryGetValue(key, out var found))
            {
                trace = found;
                return true;
            }

            trace = null;
            return false;
        }

        public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace? trace)
        {
            if (_intPinTraceMap.TryGetValue(intPinKey, out var found))
            {
                trace = found;
                return true;
            }

            trace = null;
            return false;
        }

        /// <summary>
        /// False when no span was recorded for the pin key or its backing array was collected.
        /// </summary>
        public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array? backingArray, out int startIndex, out int length)
        {
            backingArray = null;
            startIndex = 0;
            length = 0;
            if (!_spanRootBackingArrayMap.TryGetValue(intPinKey, out var entry))
            {
                return false;
            }

            backingArray = GCHandle.FromIntPtr(entry.Item1).Target as Array;
            if (backingArray == null)
            {
                return false;
            }

            startIndex = entry.Item2;
            length = entry.Item3;
            return true;
        }
    }
}
