/*
 * Defines the callback shapes used by instrumentation, the string keys that name registered
 * callbacks, and IDelegateHelper, which pairs every callback shape with a CreateAndPopulate method
 * taking a key string and a callback. Four of the eight shapes start with a rule id followed by a
 * return value, a this value and further arguments. Each key constant holds exactly its own
 * identifier as text, so searching for either the name or the string finds the same key.
 */
using System;

namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// Receives the arguments as objects plus an extra metadata object, and hands nothing back.
    /// </summary>
    public delegate void DataflowDelegate(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata);
    /// <summary>
    /// Takes the return and this values as long numbers instead of objects, together with a start
    /// index and a length, so no object reference is passed.
    /// </summary>
    public delegate void RefStructSliceDelegate(string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length);
    public delegate void SingleObjectDelegate(object singleObject);
    /// <summary>
    /// Same parameters as DataflowDelegate, but the callback returns an object to its caller.
    /// </summary>
    public delegate object DataflowWithReturnDelegate(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata);
    public delegate object SingleObjectWithReturnDelegate(object singleObject);
    /// <summary>
    /// Same parameters as DataflowWithReturnDelegate, except that the second one is named
    /// taskObject instead of returnObject.
    /// </summary>
    public delegate object WrappedDataflowDelegate(string ruleId, object taskObject, object thisObject, object[] paramArray, object metadata);
    public delegate void VoidDelegate();
    public delegate bool GetBoolDelegate();

    /// <summary>
    /// Each value is the same text as its constant's name; renaming a constant without also
    /// changing its string leaves the old key in use.
    /// </summary>
    public static class DelegateConstants
    {
        public const string HostThreadDelegate                              = "HostThreadDelegate";
        public const string ChildThreadDelegate                             = "ChildThreadDelegate";
        public const string AspnetEnterFillingFormCollectionDelegate        = "AspnetEnterFillingFormCollectionDelegate";
        public const string AspnetLeaveFillingFormCollectionDelegate        = "AspnetLeaveFillingFormCollectionDelegate";
        public const string AspnetRenderControlEnterDelegate                = "AspnetRenderControlEnterDelegate";
        public const string AspnetRenderControlLeaveDelegate                = "AspnetRenderControlLeaveDelegate";
        public const string AspnetAssociateWithCurrentThreadDelegate        = "AspnetAssociateWithCurrentThreadDelegate";
        public const string AspnetWcfProcessMessageDelegate                 = "AspnetWcfProcessMessageDelegate";
        public const string GetShouldRequestBeAnalyzedDelegate              = "GetShouldRequestBeAnalyzedDelegate";
        public const string TryEnterScopeDelegate                           = "TryEnterScopeDelegate";
        public const string TryEnterThreadStaticScopeDelegate               = "TryEnterThreadStaticScopeDelegate";
        public const string TryEnterProtectScopeDelegate                    = "TryEnterProtectScopeDelegate";
        public const string LeaveScopeDelegate                              = "LeaveScopeDelegate";
        public const string LeaveThreadStaticScopeDelegate                  = "LeaveThreadStaticScopeDelegate";
        public const string LeaveProtectScopeDelegate                       = "LeaveProtectScopeDelegate";
        public const string GetWrappedTaskDelegate                          = "GetWrappedTaskDelegate";
        public const string SensorEventDelegate                             = "SensorEventDelegate";
        public const string SensorEventWithReturnDelegate                   = "SensorEventWithReturnDelegate";
        public const string StartAnalysisSkipDelegate                       = "StartAnalysisSkipDelegate";
        public const string StopAnalysisSkipDelegate                        = "StopAnalysisSkipDelegate";

        public const string RefStructSliceSensorEventDelegate               = "RefStructSliceSensorEventDelegate";

        public const string ProtectEventDelegate                            = "ProtectEventDelegate";
        public const string ProtectAfterEventDelegate                       = "ProtectAfterEventDelegate";
        public const string ProtectValueTaskEventDelegate                   = "ProtectValueTaskEventDelegate";

        public const string AzureFunctionsFunctionInvokerCreatedDelegate    = "AzureFunctionsFunctionInvokerCreatedDelegate";
    }

    /// <summary>
    /// Registration contract in which each method takes a key string and a callback of one delegate
    /// shape.
    /// </summary>
    public interface IDelegateHelper
    {
        System.Type GetContainerClass();
        /// <summary>
        /// allowDebugWorkaround defaults to true on every method that has it; only the GetBool and
        /// Void variants lack the parameter.
        /// </summary>
        void CreateAndPopulateSingleObjectDelegate(string delegateName,             SingleObjectDelegate        callback, bool allowDebugWorkaround = true);
        /// <summary>
        /// The only registration method that returns a delegate, typed as DataflowDelegate like its
        /// callback parameter.
        /// </summary>
        DataflowDelegate CreateAndPopulateDataflowDelegate(string delegateName,     DataflowDelegate            callback, bool allowDebugWorkaround = true);
        void CreateAndPopulateDataflowWithReturnDelegate(string delegateName,       DataflowWithReturnDelegate  callback, bool allowDebugWorkaround = true);
        void CreateAndPopulateWrappedDataflowDelegate(string delegateName,          WrappedDataflowDelegate     callback, bool allowDebugWorkaround = true);
        void CreateAndPopulateGetBoolDelegate(string delegateName,                  GetBoolDelegate             callback);
        void CreateAndPopulateVoidDelegate(string delegateName,                     VoidDelegate                callback);
        void CreateAndPopulateRefStructSliceDataflowDelegate(string delegateName,   RefStructSliceDelegate      callback, bool allowDebugWorkaround = true);
        void CreateAndPopulateSingleObjectWithReturnDelegate(string delegateName,   SingleObjectWithReturnDelegate callback, bool allowDebugWorkaround = true);
    }
}
