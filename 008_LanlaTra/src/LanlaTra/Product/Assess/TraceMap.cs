/*
 * Maps objects to their AssessTrace through a ConditionalWeakTable, so an entry lives only as long
 * as its key object and the table never keeps a key alive. Add stores and logs a new trace, and
 * AddOrReplace is built from GetValue, Remove and Add. TryGetValue and IsTracked return false for
 * a null key. The long-keyed and span members exist only to satisfy ITraceMap and throw
 * NotImplementedException.
 */
using LanlaTra.Utilities;
using System;
using System.Runtime.CompilerServices;
using LanlaTra.Model.Trace;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Product.Assess;

public class TraceMap: ITraceMap
{
    readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
    readonly ILoggingExtensions _extensions;

    public TraceMap(ILoggingExtensions extensions)
    {
        _traceMap = new ConditionalWeakTable<object, AssessTrace>();
        _extensions = extensions;
    }

    public void Add(object key, AssessTrace trace)
    {
        try
        {
            // On a duplicate key the table throws ArgumentException, and a null key throws
            // ArgumentNullException, which derives from it. Both are swallowed, so the first trace
            // is kept and nothing is logged.
            _traceMap.Add(key, trace);
            _extensions.LogTrace(trace);
        }
        catch (ArgumentException)
        {
            // Ignore ArgumentException
        }
    }

    public void AddOrReplace(object key, AssessTrace trace)
    {
        // Get the existing trace, or add this one if the object isn't in the TraceMap yet.
        var value = _traceMap.GetValue(key, _ => trace);

        // The table can't update a value in place, so we need to remove and replace.
        if (!ReferenceEquals(value, trace))
        {
            // If the key disappears between the two calls, Remove returns false and the new trace
            // is not stored.
            if (Remove(key))
            {
                Add(key, trace);
            }
        }
    }

    public bool TryGetValue(object key, [NotNullWhen(true)] out AssessTrace? trace)
    {
        // The null check comes first because ConditionalWeakTable rejects null keys with an
        // exception.
        if (key != null && _traceMap.TryGetValue(key, out trace))
        {
            return true;
        }

        trace = null;
        return false;
    }

    public bool Remove(object key)
    {
        return _traceMap.Remove(key);
    }

    public bool IsTracked(object key)
    {
        return TryGetValue(key, out _);
    }

    /// <summary>
    /// Nothing is held outside the weak table, and its entries go away with their keys.
    /// </summary>
    public void ClearResources()
    {
        // noop
    }

    //
    // Below methods unused in TraceMap. They are all for StructDataflowTraceMap.
    //

    public bool IsIntPinTracked(long intPinKey)
    {
        throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: IsIntPinTracked()");
    }

    public bool IsSpanRootTracked(Tuple<long, int, int> spanRootKey)
    {
        throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: IsSpanRootTracked()");
    }

    public bool TryGetValue(long intPinKey, [NotNullWhen(true)] out AssessTrace? trace)
    {
        throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: TryGetValue()");
    }

    public void AddSpanTrackedBacking(long intPinKey, Array backingArray, int startIndex, int length)
    {
        throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: AddSpanTrackedBacking()");
    }

    public bool TryGetBackingArray(long intPinKey, [NotNullWhen(true)] out Array? backingArray, out int startIndex, out int length)
    {
        throw new NotImplementedException("TraceMap received unexpected call to unimplemented method: TryGetBackingArray()");
    }
}
