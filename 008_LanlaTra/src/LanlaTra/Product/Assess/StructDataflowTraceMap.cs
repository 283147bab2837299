/*
 * Tracks dataflow traces by long keys instead of object references, and remembers the arrays that
 * back tracked spans. Trace lookups and span-root checks read the same concurrent dictionary. A
 * span root counts as tracked only when its key has a trace whose top event has tag ranges
 * reporting tags for the tuple's second and third items. Backing arrays are held through weak GC
 * handles stored as IntPtr, so the map never keeps an array alive. Those handles stay allocated
 * until FreeBackingArrayMap, or ClearResources, frees them.
 */
using System;
using System.Runtime.InteropServices;
using LanlaTra.Utilities;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Product.Assess;

public partial class StructDataflowTraceMap : ITraceMap
{
    readonly ILoggingExtensions _extensions;

    private readonly ConditionalWeakTable<object, Model.Trace.AssessTrace> _traceMap;
    private readonly ConcurrentDictionary<long, Model.Trace.AssessTrace> _intPinTraceMap;
    /// <summary>
    /// Each value is a weak GC handle pointer plus the span's start index and length. The handle
    /// belongs to this map until FreeBackingArrayMap releases it.
    /// </summary>
    private readonly ConcurrentDictionary<long, ValueTuple<IntPtr, int, int>> _spanRootBackingArrayMap;

    public StructDataflowTraceMap(ILoggingExtensions extensions)
    {
        _extensions = extensions;
        _traceMap = new();
        _intPinTraceMap = new();
        _spanRootBackingArrayMap = new();
    }

    public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out Model.Trace.AssessTrace? trace)
    {
        return _intPinTraceMap.TryGetValue(intPinKey, out trace);
    }

    public bool IsIntPinTracked(long intPinKey)
    {
        return _intPinTraceMap.TryGetValue(intPinKey, out _);
    }

    public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
    {
        var intPinKey = spanRootKey.Item1;
        // Item1 keys the trace dictionary; with no trace there can be no tags, so the answer is
        // false.
        if (!_intPinTraceMap.TryGetValue(intPinKey, out var trace))
        {
            return false;
        }

        var tagRanges = trace.TopEvent.TagRanges;

        return tagRanges is not null &&
               tagRanges.HasTags(spanRootKey.Item2, spanRootKey.Item3);
    }

    public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
    {
        // The first add for a key wins. If the key is already present, TryAdd fails and the new
        // handle is freed at once so it does not leak, while the earlier array stays mapped.
        if (GCHandle.Alloc(backingArray, GCHandleType.Weak) is { IsAllocated: true } weakHandle)
        {
            var pointer = GCHandle.ToIntPtr(weakHandle);
            if (!_spanRootBackingArrayMap.TryAdd(intPinKey, new(pointer, startIndex, length)))
            {
                weakHandle.Free();
            }
        }
    }

    public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array? backingArray, out int startIndex, out int length)
    {
        if (_spanRootBackingArrayMap.TryGetValue(intPinKey, out var value))
        {
            var weakHandle = GCHandle.FromIntPtr(value.Item1);
            // Target turns null once the array has been collected; the lookup then reports not
            // found, yet the entry and its handle remain until freed.
            if (weakHandle.Target is not null)
            {
                backingArray = (Array)weakHandle.Target;
                startIndex = value.Item2;
                length = value.Item3;
                return true;
            }
        }
        backingArray = null;
        startIndex = 0;
        length = 0;
        return false;
    }

    public void ClearResources()
    {
        FreeBackingArrayMap();
    }

    public void FreeBackingArrayMap()
    {
        // Every stored handle is freed before the dictionary is emptied, so no freed pointer can
        // later be read by TryGetBackingArray. A second call finds no entries and does nothing.
        foreach (var valuePair in _spanRootBackingArrayMap.Values)
        {
            var pinnedBackingArray = GCHandle.FromIntPtr(valuePair.Item1);
            pinnedBackingArray.Free();
        }

        _spanRootBackingArrayMap.Clear();
    }
}
