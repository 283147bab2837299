/*
 * Carries one intercepted call's receiver, arguments, return value and rule metadata, and lets a
 * DataPointer from a rule pick one of those objects out. The stack trace and timestamp are filled
 * in lazily on first request and then reused. Because this is a struct, that cache lives only in
 * the copy the call was made on, so a copy taken earlier or passed by value works out its own.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Instrumentation
{
    public struct DataFlowContext
    {
        private long _timeUtcTicks;
        private IReadOnlyList<string> _stackTrace;

        public string RuleId { get; init; }

        public object ReturnObject { get; set; }

        public object[] ParamArray { get; set; }

        public object ThisObject { get; set; }

        public object Metadata { get; set; }

        public bool WasScopedOnCallback { get; set; }

        /// <summary>
        /// Uses "-1" as the rule id when the caller has none.
        /// </summary>
        public DataFlowContext(object returnObject, object thisObject, object[] paramArray, object metadata) : this("-1", returnObject, thisObject, paramArray, metadata)
        {
        }

        public DataFlowContext(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            RuleId = ruleId;
            ReturnObject = returnObject;
            // A null argument list becomes an empty array, so a freshly built context always has a
            // usable ParamArray.
            ParamArray = paramArray ?? Array.Empty<object>();
            ThisObject = thisObject;
            Metadata = metadata;
            WasScopedOnCallback = false;
            _stackTrace = default;
            _timeUtcTicks = default;
        }

        public IReadOnlyList<string> GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // Asks the cache only while the field is null; later calls return the same list.
            return _stackTrace ??= stackTraceCache.GetStackTrace();
        }

        public long TimeUtcTicks
        {
            get
            {
                // Zero means the time has not been read yet, so the first access stamps the
                // current UTC time and later accesses keep that value.
                if (_timeUtcTicks == 0L)
                {
                    _timeUtcTicks = DateTime.UtcNow.Ticks;
                }

                return _timeUtcTicks;
            }
        }

        public object GetSpecifiedObject(DataPointer pointer)
        {
            if (pointer == null) return null;
            switch (pointer.Type)
            {
                case DataPointerType.Return:
                    return ReturnObject;
                case DataPointerType.ThisObject:
                    return ThisObject;
                case DataPointerType.Parameter:
                    if (ParamArray == null) return null;
                    // An index past the end yields null rather than throwing; for example, index 2
                    // with two arguments returns null.
                    return pointer.ParameterIndex >= ParamArray.Length ? null : ParamArray[pointer.ParameterIndex];
                default:
                    return null;
            }
        }
    }
}
