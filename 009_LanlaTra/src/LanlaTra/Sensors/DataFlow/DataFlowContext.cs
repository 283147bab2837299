using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.DataFlow
{
    /// <summary>
    /// This wraps the several inputs to the NETCore dataflow actions into a single object.
    /// 
    /// In addition to convenience, this creates a single source for the stack trace string 
    /// which may be shared across multiple NETCore dataflow nodes.
    /// </summary>
    public struct DataFlowContext
    {
        /// <summary>
        /// The state must be an object[] of exactly 5 items in this order: rule id, original, this,
        /// parameters, return. Item 0 must be a boxed int, or the cast throws. Any other shape
        /// gives RuleId -1 and null fields.
        /// </summary>
        public DataFlowContext(object state)
        {
            var dataFlowInputs = state as object[];
            if (dataFlowInputs != null && dataFlowInputs.Length == 5)
            {
                RuleId = (int)dataFlowInputs[0];
                Original = dataFlowInputs[1];
                ThisObject = dataFlowInputs[2];
                // A fourth item that is not an object[] leaves ParamArray null.
                ParamArray = dataFlowInputs[3] as object[];
                ReturnObject = dataFlowInputs[4];
                _stackTrace = null;
                _timeUtcTicks = 0;
            }
            else
            {
                RuleId = -1;
                Original = null;
                ThisObject = null;
                ParamArray = null;
                ReturnObject = null;
                _stackTrace = null;
                _timeUtcTicks = 0;
            }
        }

        /// <summary>
        /// RuleId -1 means that no rule id was supplied.
        /// </summary>
        public DataFlowContext(object returnObject, object[] paramArray, object thisObject, object original)
        {
            RuleId = -1;
            ReturnObject = returnObject;
            ParamArray = paramArray;
            ThisObject = thisObject;
           
            Original = original;

            _stackTrace = null;
            _timeUtcTicks = 0;
        }

        public int RuleId;
        public object ReturnObject;
        public object[] ParamArray;
        public object ThisObject;
        public object Original;
        string[] _stackTrace;
        long _timeUtcTicks;

        /// <summary>
        /// This returns the stacktrace for the current thread. We create it once and
        /// return the same value to each node action that shares this DataFlowContext
        /// object.
        /// </summary>
        public string[] GetStackTrace(IStackTraceCache stackTraceCache)
        {
            // Because this is a struct, the cached trace lives only in the instance this is called
            // on. A copy made before the first call fetches its own. A null result from the cache
            // is fetched again on the next call.
            if (_stackTrace == null)
            {
                var stackTrace = stackTraceCache.GetStackTrace();
                _stackTrace = stackTrace;
            }
            return _stackTrace;
        }

        /// <summary>
        /// This returns the times stamp in UTC Ticks.
        /// We create it once and return the same value to each node action that
        /// shares this DataFlowContext object.
        /// </summary>
        public long TimeUtcTicks
        {
            get
            {
                // Zero means the time is not yet taken, so the first read fixes the time for this
                // instance.
                if (_timeUtcTicks == 0)
                {
                    var currentTime = DateTime.UtcNow;
                    _timeUtcTicks = currentTime.Ticks;
                }

                return _timeUtcTicks;
            }

        }

        /// <summary>
        /// Returns THIS, PARAM###, RETURN as specified
        /// </summary>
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
                    return  ThisObject;
                    
                case DataPointerType.Parameter:
                    // An index past the end of the array, or a missing array, gives null instead
                    // of throwing.
                    if (ParamArray == null || pointer.ParameterIndex >= ParamArray.Length)
                    {
                        return null;
                    }
                    return ParamArray[pointer.ParameterIndex];
              
                default:
                    return null;
            }

        }
    }
}
