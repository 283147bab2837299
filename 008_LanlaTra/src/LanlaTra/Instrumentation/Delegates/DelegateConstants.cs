/*
 * String keys naming instrumentation delegates. Each value comes from nameof, so it equals the
 * constant's own name; for example, HostThreadDelegate holds "HostThreadDelegate". Renaming a
 * constant therefore changes the key string, and anything matching the old text stops matching.
 * The first region groups delegates always assessed; the rest are sensor and protect event
 * delegates.
 */
namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// The constants for the required methods for the instrumentation.
    /// </summary>
    public static class DelegateConstants
    {
        #region Always be assessed
        
        public const string HostThreadDelegate = nameof(HostThreadDelegate);
        public const string ChildThreadDelegate = nameof(ChildThreadDelegate);

        /// <summary>
        /// The enter and leave form-collection keys form a pair, as do the render control enter and
        /// leave keys below.
        /// </summary>
        public const string AspnetEnterFillingFormCollectionDelegate = nameof(AspnetEnterFillingFormCollectionDelegate);

        public const string AspnetLeaveFillingFormCollectionDelegate = nameof(AspnetLeaveFillingFormCollectionDelegate);

        public const string AspnetRenderControlEnterDelegate = nameof(AspnetRenderControlEnterDelegate);

        public const string AspnetRenderControlLeaveDelegate = nameof(AspnetRenderControlLeaveDelegate);

        public const string AspnetAssociateWithCurrentThreadDelegate = nameof(AspnetAssociateWithCurrentThreadDelegate);

        public const string AspnetWcfProcessMessageDelegate = nameof(AspnetWcfProcessMessageDelegate);
        
        public const string GetShouldRequestBeAnalyzedDelegate = nameof(GetShouldRequestBeAnalyzedDelegate);

        /// <summary>
        /// The three enter keys here pair with the three leave keys below: scope, thread-static
        /// scope and protect scope.
        /// </summary>
        public const string TryEnterScopeDelegate = nameof(TryEnterScopeDelegate);

        public const string TryEnterThreadStaticScopeDelegate = nameof(TryEnterThreadStaticScopeDelegate);

        public const string TryEnterProtectScopeDelegate = nameof(TryEnterProtectScopeDelegate);

        public const string LeaveScopeDelegate = nameof(LeaveScopeDelegate);

        public const string LeaveThreadStaticScopeDelegate = nameof(LeaveThreadStaticScopeDelegate);

        public const string LeaveProtectScopeDelegate = nameof(LeaveProtectScopeDelegate);

        public const string GetWrappedTaskDelegate = nameof(GetWrappedTaskDelegate);

        #endregion

        /// <summary>
        /// Keys after the region cover sensor, analysis-skip, ref-struct slice, protect and Azure
        /// Functions invoker events, with separate keys for the with-return and ValueTask variants.
        /// </summary>
        public const string SensorEventDelegate = nameof(SensorEventDelegate);

        public const string SensorEventWithReturnDelegate = nameof(SensorEventWithReturnDelegate);

        public const string StartAnalysisSkipDelegate = nameof(StartAnalysisSkipDelegate);

        public const string StopAnalysisSkipDelegate = nameof(StopAnalysisSkipDelegate);

        public const string RefStructSliceSensorEventDelegate = nameof(RefStructSliceSensorEventDelegate);

        public const string ProtectEventDelegate = nameof(ProtectEventDelegate);

        public const string ProtectAfterEventDelegate = nameof(ProtectAfterEventDelegate);

        public const string ProtectValueTaskEventDelegate = nameof(ProtectValueTaskEventDelegate);

        public const string AzureFunctionsFunctionInvokerCreatedDelegate = nameof(AzureFunctionsFunctionInvokerCreatedDelegate);
    }
}
