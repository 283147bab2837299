/*
 * Holds one intercepted call's rule id, return value, receiver, arguments and metadata, and
 * resolves a DataPointer to one of them. The stack trace and UTC timestamp are filled in lazily on
 * first request. As a struct, those cached values persist only in the copy that was asked.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow
{
    public struct DataFlowContext
    {
        public DataFlowContext(object returnObject, object thisObject, object[] paramArray, object metadata) : this("-1", returnObject, thisObject, paramArray, metadata)
        {
        }
        
        public DataFlowContext(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata) : this()
        {
            RuleId = ruleId;
            ReturnObject = returnObject;
            // A null argument list becomes an empty array, so Parameter lookups see a length of 0.
            ParamArray = paramArray ?? Array.Empty<object>();
            ThisObject = thisObject;
            _stackTrace = null;
            WasScopedOnCallback = false;
            Metadata = metadata;
            _timeUtcTicks = 0;
        }

        public string RuleId { get; set; }

        public object ReturnObject { get; set; }

        public object[] ParamArray { get; set; }

        public object ThisObject { get; set; }

        public object Metadata { get; set; }

        public bool WasScopedOnCallback { get; set; }

        /// <summary>
        /// The first call stores the cache's result, and later calls return it without using the
        /// cache passed in.
        /// </summary>
        public IReadOnlyList<string> GetStackTrace(IStackTraceCache stackTraceCache) => _stackTrace ?? (_stackTrace = stackTraceCache.GetStackTrace());
        
        private IReadOnlyList<string> _stackTrace;

        public long TimeUtcTicks
        {
            get
            {
                // Zero marks "not yet stamped", so the time is the first read rather than
                // construction.
                if (_timeUtcTicks == 0)
                {
                    _timeUtcTicks = DateTime.UtcNow.Ticks;
                }

                return _timeUtcTicks;
            }
        }

        private long _timeUtcTicks;

        public object GetSpecifiedObject(DataPointer pointer)
        {
            if (pointer == null)
            {
                return null;
            }

            switch (pointer.Type)
            {
                case DataPointerType.Return:
                    return ReturnObject;
                case DataPointerType.ThisObject:
                    return ThisObject;
                case DataPointerType.Parameter:
                    if (ParamArray == null)
                    {
                        return null;
                    }

                    // An index past the end yields null instead of throwing.
                    if (pointer.ParameterIndex >= ParamArray.Length)
                    {
                        return null;
                    }

                    return ParamArray[pointer.ParameterIndex];
            }

            // Pointer types not handled above resolve to null.
            return null;
        }
    }
}
