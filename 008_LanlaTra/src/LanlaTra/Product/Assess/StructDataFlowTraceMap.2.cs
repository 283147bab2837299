namespace LanlaTra.Product.Assess
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Web;
    using LanlaTra.Instrumentation;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Tracks traces by int-pin key and holds span backing arrays weakly, with the start and length
    /// of each span.
    /// </summary>
    public class StructDataFlowTraceMap : ITraceMap
    {
        //It only makes sense to track traces for application data, application Hashcodes cannot be relied upon to do so
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ConcurrentDictionary<long, AssessTrace> _intPinTraceMap;
        /// <summary>
        /// Each value holds a weak GCHandle stored as an IntPtr, plus the span's start index and
        /// length within the array.
        /// </summary>
        private readonly ConcurrentDictionary<long, (IntPtr SpanRootHandle, int StartIndex, int Length)> _spanRootBackingArrayMap;
        private readonly ILoggingExtensions _extensions;

        public StructDataFlowTraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _intPinTraceMap = new ConcurrentDictionary<long, AssessTrace>();
            _extensions = extensions;
            _spanRootBackingArrayMap = new ConcurrentDictionary<long, (IntPtr SpanRootHandle, int StartIndex, int Length)>();
        }

        /// <summary>
        /// Searches only the int-pin map. Traces in the weak table are never consulted here.
        /// </summary>
        public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace trace)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out trace);
        }

        public bool IsIntPinTracked(long intPinKey)
        {
            return _intPinTraceMap.TryGetValue(intPinKey, out _);
        }

        /// <summary>
        /// Item1 is the int-pin key, Item2 the start and Item3 the length. Both the trace and tags
        /// in that range must exist.
        /// </summary>
        public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
        {
            //If we have no TagRanges on the top event we must not be tracking this span root anymore because the string object was modified (chars changed but length unchanged)
            if (_intPinTraceMap.TryGetValue(spanRootKey.Item1, out var trace) && trace.TopEvent.TagRanges?.HasTags(spanRootKey.Item2, spanRootKey.Item3) is true)
            {
                return true;
            }

            return false;
        }

        public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
        {
            //Dangerous if the array is collected and a new array is backed into that same location on the heap
            //Use Weak handle so the map never keeps the Array alive
            var spanHandle = GCHandle.Alloc(backingArray, GCHandleType.Weak);

            if (!spanHandle.IsAllocated)
            {
                return;
            }

            var spanPtr = GCHandle.ToIntPtr(spanHandle);

            // On a duplicate key the first entry is kept. The new handle is freed so it does not
            // leak.
            if (!_spanRootBackingArrayMap.TryAdd(intPinKey, (spanPtr, startIndex, length)))
            {
                spanHandle.Free();
            }
        }

        public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array backingArray, out int startIndex, out int length)
        {
            if (!_spanRootBackingArrayMap.TryGetValue(intPinKey, out var handleTuple))
            {
                backingArray = null;
                startIndex = 0;
                length = 0;
                return false;
            }

            var handle = GCHandle.FromIntPtr(handleTuple.SpanRootHandle);

            // A weak handle's target becomes null once the array is collected. The entry stays in
            // the map until FreeBackingArrayMap runs.
            if (handle.Target is null)
            {
                backingArray = null;
                startIndex = 0;
                length = 0;
                return false;
            }

            //this cast can't fail because only arrays are stored in this map
            backingArray = (Array)handle.Target;
            startIndex = handleTuple.StartIndex;
            length = handleTuple.Length;

            return true;
        }

        /// <summary>
        /// Frees the GC handles held for tracked span backing arrays
        /// </summary>
        public void ClearResources()
        {
            FreeBackingArrayMap();
        }

        /// <summary>
        /// Frees every stored handle before clearing. Afterwards TryGetBackingArray returns false
        /// for every key.
        /// </summary>
        public void FreeBackingArrayMap()
        {
            foreach (var span in _spanRootBackingArrayMap.Values)
            {
                var spanHandle = GCHandle.FromIntPtr(span.SpanRootHandle);

                spanHandle.Free();
            }

            _spanRootBackingArrayMap.Clear();
        }
    }
}
