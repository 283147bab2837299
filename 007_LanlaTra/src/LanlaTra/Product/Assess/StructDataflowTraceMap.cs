/*
 * Looks up assess traces by long pin keys and keeps weak GCHandles to the backing arrays of span
 * roots, together with a start index and length for each. Span-root checks read the trace for the
 * key's first item and ask its top event's tag ranges about the second and third items. Backing
 * arrays are registered once per pin key and read back through their handle. The arrays are never
 * kept alive. The handles stay allocated until ClearResources or FreeBackingArrayMap frees them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LanlaTra.Model.Trace;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess
{
    public partial class StructDataflowTraceMap : ITraceMap
    {
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;
        /// <summary>
        /// Values hold a GCHandle converted to an IntPtr, plus the start index and length passed at
        /// registration.
        /// </summary>
        private readonly ConcurrentDictionary<long, (IntPtr handle, int startIndex, int length)> _spanRootBackingArrayMap;
        private readonly ILoggingExtensions _extensions;

        public StructDataflowTraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
            _spanRootBackingArrayMap = new ConcurrentDictionary<long, (IntPtr, int, int)>();
            _extensions = extensions;
        }

        public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace? trace)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out trace);
        }

        public bool IsIntPinTracked(long intPinKey)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out _);
        }

        /// <summary>
        /// The tuple's first item is the pin key; the second and third are passed unchanged to
        /// HasTags.
        /// </summary>
        public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
        {
            if (_intPinTraceMap.TryGetValue(spanRootKey.Item1, out var trace))
            {
                if (trace.TopEvent.TagRanges is { } t)
                {
                    return t.HasTags(spanRootKey.Item2, spanRootKey.Item3);
                }

                // All Span roots should have Taintranges, but assume untracked if not???
                return false;

            }

            return false;
        }

        public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
        {
            // A weak handle lets the array be collected while it is registered, so later lookups
            // may find it gone.
            var handle = GCHandle.Alloc(backingArray, GCHandleType.Weak);
            if (handle.IsAllocated)
            {
                var backingArrayPointer = GCHandle.ToIntPtr(handle);
                // TryAdd keeps the first registration for a pin id; a later call for the same id
                // adds nothing and frees its new handle.
                if (!_spanRootBackingArrayMap.TryAdd(intPinKey, (backingArrayPointer, startIndex, length)))
                {
                    handle.Free();
                }
            }
        }

        public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array? backingArray, out int startIndex, out int length)
        {
            // A present entry whose array was collected fails the Target check and reports false,
            // but its handle stays allocated until the map is freed.
            if (_spanRootBackingArrayMap.TryGetValue(intPinKey, out var arrayData))
            {
                var handle = GCHandle.FromIntPtr(arrayData.handle);
                if (handle.Target is { } arr)
                {
                    backingArray = (Array)handle.Target;
                    startIndex = arrayData.startIndex;
                    length = arrayData.length;
                    return true;
                }
            }

            // On failure the outputs are set to null and zeros.
            backingArray = null;
            startIndex = 0;
            length = 0;
            return false;
        }

        public void ClearResources()
        {
            FreeBackingArrayMap();
        }

        /// <summary>
        /// Each handle is freed before the dictionary is cleared, so a later lookup or a second
        /// call cannot reach a freed handle; a second call finds the map empty.
        /// </summary>
        public void FreeBackingArrayMap()
        {
            foreach (var v in _spanRootBackingArrayMap.Values)
            {
                var h = GCHandle.FromIntPtr(v.handle);
                h.Free();
            }

            _spanRootBackingArrayMap.Clear();
        }
    }
}
