/*
 * Captures one instrumented call: its return value, receiver, arguments and metadata. It resolves
 * a DataPointer to one of these objects. The stack trace and the timestamp are computed on first
 * request and cached in the struct instance the call runs on.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow
{
    public struct DataFlowContext
    {
        public string RuleId { get; set; }
        public object ReturnObject { get; set; }
        public object[] ParamArray { get; set; }
        public object ThisObject { get; set; }
        public object Metadata { get; set; }
        public bool WasScopedOnCallback { get; set; }
        private IReadOnlyList<string> _stackTrace;
        private long _timeUtcTicks;

        /// <summary>
        /// Without an explicit rule, RuleId becomes "-1".
        /// </summary>
        public DataFlowContext(object returnObject, object thisObject, object[] paramArray, object metadata)
            : this("-1", returnObject, thisObject, paramArray, metadata) {}

        public DataFlowContext(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata) {
            RuleId = ruleId;
            ReturnObject = returnObject;
            // A null argument array becomes an empty one, so a pointer to any parameter index then
            // yields null.
            ParamArray = paramArray ?? Array.Empty<object>();
            ThisObject = thisObject;
            Metadata = metadata;
            WasScopedOnCallback = false;
            _stackTrace = null;
            _timeUtcTicks = 0;
        }

        public IReadOnlyList<string> GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // The first call asks the cache and stores the list. Later calls return the stored
            // list, whichever cache they pass.
            return _stackTrace ?? (_stackTrace = stackTraceCache.GetStackTrace());
        }

        public long TimeUtcTicks {
            get {
                // 0 marks "not taken yet", so the time recorded is that of the first read, not of
                // construction.
                if (_timeUtcTicks == 0) {
                    _timeUtcTicks = DateTime.UtcNow.Ticks;
                }

                return _timeUtcTicks;
            }
        }

        /// <summary>
        /// A null pointer gives null. Return and ThisObject map directly. With three arguments,
        /// parameter index 2 returns the third one, while index 3 breaks out and returns null.
        /// </summary>
        public object GetSpecifiedObject(DataPointer pointer)
        {
            if(pointer == null) return(null);
            switch(pointer.Type)
            {
                case DataPointerType.Return:
                        return ReturnObject;
                    case DataPointerType.ThisObject:
                        return ThisObject;
                    case DataPointerType.Parameter:
                        if(ParamArray != null && pointer.ParameterIndex < ParamArray.Length)
                            return ParamArray[pointer.ParameterIndex];
                        break;
                default:
                    return null;
            }

            return null;
        }
    }
}
