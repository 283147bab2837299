/*
 * Ties assess traces to objects in a ConditionalWeakTable, so an entry goes away once its key
 * object is collected and the table never keeps keys alive. Traces written through Add are also
 * passed to the logging extensions. The pin-key and span-root members of ITraceMap throw
 * NotImplementedException here, and ClearResources does nothing because no handles are held.
 */
namespace LanlaTra.Product.Assess
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Collections.Concurrent;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    public class TraceMap : ITraceMap
    {
        private readonly ConditionalWeakTable<object, AssessTrace> _traceMap;
        private readonly ILoggingExtensions _extensions;

        public TraceMap(ILoggingExtensions extensions)
        {
            _traceMap = new ConditionalWeakTable<object, AssessTrace>();
            _extensions = extensions;
        }

        /// <summary>
        /// Logging runs only after a successful insert, because a throwing Add skips it.
        /// </summary>
        public void Add(object key, AssessTrace trace)
        {
            try
            {
                _traceMap.Add(key, trace);

                _extensions.LogTrace(trace);
            }
            catch (ArgumentException)
            {
                // intentionally left blank
                // swallowing exception caused by key already added; could occur occassonally
                // if this event is fired multiple times for one operation e.g. StringBuilder tight loop appends (append before insert)
            }
        }

        /// <summary>
        /// GetValue stores trace when the key is absent; that path does not go through Add and is
        /// not logged. An existing different trace is removed and then re-added through Add, which
        /// logs it. The same trace already present leaves the table unchanged.
        /// </summary>
        public void AddOrReplace(object key, AssessTrace trace)
        {
            var replaceTrace = _traceMap.GetValue(key, t => trace);
            if (replaceTrace != trace)
            {
                if (Remove(key))
                {
                    Add(key, trace);
                }
            }
        }

        public bool TryGetValue(object key, [NotNullWhen(true)] out AssessTrace? trace)
        {
            // ConditionalWeakTable throws on a null key, so null is reported as untracked instead.
            if (key != null)
            {
                return _traceMap.TryGetValue(key, out trace);
            }

            trace = null;
            return false;

        }

        public bool Remove(object key)
        {
            // Returns false when the key had no entry.
            return _traceMap.Remove(key);
        }

        public bool IsTracked(object key) => TryGetValue(key, out var _);

        public void ClearResources()
        {
        }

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
}
