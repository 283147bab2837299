/*
 * String keys naming data-flow delegates, grouped into thread handling, ASP.NET hooks, event
 * reporting, flag accessors, analysis skipping, Protect and SignalR.
 */
namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Delegate name constants for data flow actions. These are the unique identifiers
    /// for all methods invoked through the DataFlowActionsRegistry.
    /// </summary>
    public static class DelegateConstants
    {
        /// <summary>
        /// Every value comes from nameof, so it is the constant's own identifier text: renaming a
        /// constant changes the key it produces, and C# member-name uniqueness keeps all keys
        /// distinct.
        /// </summary>
        public const string HostThreadDelegate = nameof(HostThreadDelegate);
        public const string ChildThreadDelegate = nameof(ChildThreadDelegate);

        /// <summary>
        /// Enter and Leave names come in matched pairs, so keep both halves consistent when
        /// renaming.
        /// </summary>
        public const string AspnetEnterFillingFormCollectionDelegate = nameof(AspnetEnterFillingFormCollectionDelegate);
        public const string AspnetLeaveFillingFormCollectionDelegate = nameof(AspnetLeaveFillingFormCollectionDelegate);
        public const string AspnetCapturePostBodyDelegate = nameof(AspnetCapturePostBodyDelegate);
        public const string AspnetRenderControlEnterDelegate = nameof(AspnetRenderControlEnterDelegate);
        public const string AspnetRenderControlLeaveDelegate = nameof(AspnetRenderControlLeaveDelegate);
        public const string AspnetAssociateWithCurrentThreadDelegate = nameof(AspnetAssociateWithCurrentThreadDelegate);
        /// <summary>
        /// The two WCF names contain an underscore, which nameof keeps verbatim in the key.
        /// </summary>
        public const string AspnetWcf_AsyncMethodInvokerDelegate = nameof(AspnetWcf_AsyncMethodInvokerDelegate);
        public const string AspnetWcf_SyncMethodInvokerDelegate = nameof(AspnetWcf_SyncMethodInvokerDelegate);
        public const string AspnetGenerateResponseHeadersDelegate = nameof(AspnetGenerateResponseHeadersDelegate);

        public const string TechnologyEventDelegate = nameof(TechnologyEventDelegate);
        public const string DatabaseEventDelegate = nameof(DatabaseEventDelegate);
        public const string LdapEventDelegate = nameof(LdapEventDelegate);
        public const string WsEventDelegate = nameof(WsEventDelegate);

        /// <summary>
        /// These Get and Set names mirror the ShouldRequestBeAnalyzed and IsInsidePropagatorScope
        /// properties declared on IRequestContext and IAssessContext.
        /// </summary>
        public const string GetShouldRequestBeAnalyzedDelegate = nameof(GetShouldRequestBeAnalyzedDelegate);
        public const string SetShouldRequestBeAnalyzedDelegate = nameof(SetShouldRequestBeAnalyzedDelegate);
        public const string GetIsInsidePropagatorScopeDelegate = nameof(GetIsInsidePropagatorScopeDelegate);
        public const string SetIsInsidePropagatorScopeDelegate = nameof(SetIsInsidePropagatorScopeDelegate);

        public const string SensorEventDelegate = nameof(SensorEventDelegate);

        public const string PotentialSanitizerDelegate = nameof(PotentialSanitizerDelegate);
        public const string PotentialValidatorDelegate = nameof(PotentialValidatorDelegate);
        /// <summary>
        /// Start and Stop names form a pair around a span in which analysis is skipped.
        /// </summary>
        public const string StartAnalysisSkipDelegate = nameof(StartAnalysisSkipDelegate);
        public const string StopAnalysisSkipDelegate = nameof(StopAnalysisSkipDelegate);

        /// <summary>
        /// Protect has separate names for the event itself and for the step after it.
        /// </summary>
        public const string ProtectEventDelegate = nameof(ProtectEventDelegate);
        public const string ProtectAfterEventDelegate = nameof(ProtectAfterEventDelegate);

        /// <summary>
        /// SignalR mapping has its own key, outside the other groups.
        /// </summary>
        public const string SignalRMapSignalRDelegate = nameof(SignalRMapSignalRDelegate);
    }
}
