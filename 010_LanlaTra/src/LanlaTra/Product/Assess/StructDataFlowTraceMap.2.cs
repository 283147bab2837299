/*
 * Tracks traces keyed by long integers and keeps weak GC handles to the backing arrays of tracked
 * spans. IsSpanRootTracked looks up a trace by the key's first item and asks that trace's top
 * event's tag ranges about the other two items. AddSpanTrackedBacking stores at most one handle
 * per key. FreeBackingArrayMap, also reached through ClearResources, frees every stored handle and
 * empties the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess
{
    public class StructDataFlowTraceMap : ITraceMap
    {
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap = new ConditionalWeakTable<object, AssessTrace>();

        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
        /// <summary>
        /// Maps a key to a weak handle pointer, start index and length. Each stored handle must be
        /// freed through FreeBackingArrayMap, because a weak handle does not keep the array alive
        /// but does hold a runtime handle until it is freed.
        /// </summary>
        private readonly ConcurrentDictionary<long, (IntPtr, int, int)> _spanRootBackingArrayMap = new ConcurrentDictionary<long, (IntPtr, int, int)>();
        private readonly ILoggingExtensions _extensions;

        public StructDataFlowTraceMap(ILoggingExtensions extensions)
        {
            _extensions = extensions;
        }

        public bool IsIntPinTracked(long intPinKey) => _intPinTraceMap.TryGetValue(intPinKey, out _);

        public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
        {
            // A key with no trace, or whose top event has no tag ranges, counts as untracked.
            if (_intPinTraceMap.TryGetValue(spanRootKey.Item1, out var trace))
            {
               if(trace.TopEvent.TagRanges != null)
                {
                    return trace.TopEvent.TagRanges.HasTags(spanRootKey.Item2, spanRootKey.Item3);
                }
            }

            return false;
        }

        public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
        {
            var gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(backingArray, System.Runtime.InteropServices.GCHandleType.Weak);
            if (!gcHandle.IsAllocated)
                return;

            var backingArrayPointer = System.Runtime.InteropServices.GCHandle.ToIntPtr(gcHandle);
            // If the key is already present, TryAdd keeps the existing entry and the new handle is
            // never stored, so it is freed here.
            if (!_spanRootBackingArrayMap.TryAdd(intPinKey, (backingArrayPointer, startIndex, length)))
                gcHandle.Free();
        }

        public void ClearResources()
        {
            FreeBackingArrayMap();
        }

        public void FreeBackingArrayMap()
        {
            foreach (var (pointer, startIndex, length) in _spanRootBackingArrayMap.Values)
            {
                var gcHandle = System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
                gcHandle.Free();
            }
            _spanRootBackingArrayMap.Clear();
        }
    }
}
