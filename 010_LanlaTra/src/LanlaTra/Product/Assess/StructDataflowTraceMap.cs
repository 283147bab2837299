/*
 * Keeps assess traces under long keys and records weak GC handles to the array segments behind
 * tracked spans under the same keys. A span root counts as tracked when its key has a trace whose
 * top event carries tags over the given range. Handles added by AddSpanTrackedBacking stay
 * allocated until ClearResources or FreeBackingArrayMap frees them all and empties the map.
 */
namespace LanlaTra.Product.Assess
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    public partial class StructDataflowTraceMap : ITraceMap
    {
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;
        private readonly ConcurrentDictionary<long, (IntPtr, int, int)> _spanRootBackingArrayMap;
		private readonly ILoggingExtensions _extensions;

        public StructDataflowTraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
            _spanRootBackingArrayMap = new ConcurrentDictionary<long, (IntPtr, int, int)>();
           	_extensions = extensions;
        }

        public bool IsIntPinTracked(long intPinKey)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out _);
        }

        public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
        {
            // Item1 selects the trace, while Item2 and Item3 are passed on as the range to check;
            // a top event with no tag ranges counts as untracked.
            if (!_intPinTraceMap.TryGetValue(spanRootKey.Item1, out var trace))
            {
                return false;
            }
            var tagRanges = trace.TopEvent.TagRanges;
            return tagRanges == null ? false : tagRanges.HasTags(spanRootKey.Item2, spanRootKey.Item3);
        }

        public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
        {
			// A weak handle lets the array be collected, but the handle itself must still be
			// freed.
			var arrayHandle = GCHandle.Alloc(backingArray, GCHandleType.Weak);
            if (!arrayHandle.IsAllocated)
            {
                return;
            }
            // Stored as an IntPtr so FreeBackingArrayMap can rebuild the handle with FromIntPtr.
            var arrayPtr = GCHandle.ToIntPtr(arrayHandle);
            // If the key is already present, TryAdd keeps the first entry and the new handle is
            // freed here, as it is never stored.
            if (!_spanRootBackingArrayMap.TryAdd(intPinKey, (arrayPtr, startIndex, length)))
            {
                arrayHandle.Free();
            }
        }

        public void ClearResources()
        {
            FreeBackingArrayMap();
        }

        public void FreeBackingArrayMap()
        {
            foreach (var (arrayPtr, _, _) in _spanRootBackingArrayMap.Values)
            {
                var arrayHandle = GCHandle.FromIntPtr(arrayPtr);
                arrayHandle.Free();
            }
            _spanRootBackingArrayMap.Clear();
        }
    }
}
