/*
 * Looks up data flow traces by a long pin key and, for span roots, keeps weak GC handles to the
 * backing array along with the start index and length of the tracked region. Trace and tag lookups
 * read the pin key table, while AddSpanTrackedBacking and TryGetBackingArray use the backing array
 * table. ClearResources frees every stored handle and empties that table.
 */
namespace LanlaTra.Product.Assess
{
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.DataFlow;
    using LanlaTra.Utilities;
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Maps an object to its related Trace. In the case of a char[] for strings, we use the interned string as a key.
    /// </summary>
    public class StructDataFlowTraceMap : ITraceMap
    {
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;
        /// <summary>
        /// Values hold each GCHandle as an IntPtr. Every entry owns one allocated weak handle,
        /// which is released only in FreeBackingArrayMap.
        /// </summary>
        private readonly ConcurrentDictionary<long, (IntPtr handle, int startIndex, int length)> _spanRootBackingArrayMap;
        private readonly ILoggingExtensions _extensions;

        public StructDataFlowTraceMap(ILoggingExtensions extensions)
        {
            _traceMap = [];
            _intPinTraceMap = [];
            _spanRootBackingArrayMap = [];

            _extensions = extensions;
        }

        /// <inheritdoc cref="ITraceMap.TryGetValue(long, out AssessTrace)"/>
        public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace trace)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out trace);
        }

        /// <inheritdoc cref="ITraceMap.IsIntPinTracked(long)"/>
        public bool IsIntPinTracked(long intPinKey)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out var _);
        }

        /// <inheritdoc cref="ITraceMap.IsSpanRootTracked(Tuple{long, int, int})"/>
        public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
        {
            // Item1 is the pin key, and Item2 and Item3 go to HasTags on the trace's top event. A
            // known key whose top event has no tag ranges, or no tags in that range, counts as
            // untracked.
            if (_intPinTraceMap.TryGetValue(spanRootKey.Item1, out var trace))
            {
                if (trace.TopEvent.TagRanges == null)
                {
                    return false;
                }

                return trace.TopEvent.TagRanges.HasTags(spanRootKey.Item2, spanRootKey.Item3);
            }

            return false;
        }

        /// <inheritdoc cref="ITraceMap.AddSpanTrackedBacking(long, Array, int, int)"/>
        public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
        {
            // A weak handle does not keep the array alive, so the array can still be collected and
            // later lookups then find a null target.
            GCHandle handle = GCHandle.Alloc(backingArray, GCHandleType.Weak);
            if (handle.IsAllocated)
            {
                var handleValue = GCHandle.ToIntPtr(handle);
                // TryAdd keeps the first entry for a key; on a duplicate key the new handle is
                // never recorded, so it is freed here.
                if (!_spanRootBackingArrayMap.TryAdd(intPinKey, (handleValue, startIndex, length)))
                    handle.Free();
            }
        }

        /// <inheritdoc cref="ITraceMap.TryGetBackingArray(long, out Array, out int, out int)"/>
        public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array backingArray, out int startIndex, out int length)
        {
            if (_spanRootBackingArrayMap.TryGetValue(intPinKey, out var backingArrayTuple))
            {
                GCHandle handle = GCHandle.FromIntPtr(backingArrayTuple.handle);
                // A null target means the array was collected. The stale entry stays in the map,
                // and the method returns false as if the key were absent.
                if (handle.Target != null)
                {
                    backingArray = (Array)handle.Target;
                    startIndex = backingArrayTuple.startIndex;
                    length = backingArrayTuple.length;
                    return true;
                }
            }

            // Out values are zeroed on both failing paths: a missing key and a collected array.
            backingArray = null;
            startIndex = 0;
            length = 0;
            return false;
        }

        /// <inheritdoc cref="ITraceMap.ClearResources()"/>
        public void ClearResources()
        {
            FreeBackingArrayMap();
        }

        public void FreeBackingArrayMap()
        {
            // Each handle is freed before Clear runs, because clearing first would lose the IntPtr
            // values needed to free them.
            foreach (var item in _spanRootBackingArrayMap.Values)
            {
                GCHandle handle = GCHandle.FromIntPtr(item.handle);
                handle.Free();
            }

            _spanRootBackingArrayMap.Clear();
        }
    }
}
