/*
 * String constants for delegate property names, grouped by the sensor they belong to. Each value
 * is spelled exactly like its constant's name.
 */
namespace LanlaTra.Utilities
{
    /// <summary>
    /// Contains the string constants for delegate property names.
    /// </summary>
    public static class DelegateConstants
    {
        /* Agent Util sensor delegates */
        public const string HostThreadDelegate = "HostThreadDelegate";
        /// <summary>
        /// Together with HostThreadDelegate, this forms the host and child thread pair for the
        /// agent utility sensor.
        /// </summary>
        public const string ChildThreadDelegate = "ChildThreadDelegate";

        /* ASPNET Sensor delegates */
        public const string AspnetEnterFillingFormCollectionDelegate = "AspnetEnterFillingFormCollectionDelegate";
        /// <summary>
        /// This enter delegate and the leave delegate below bracket the filling of the form
        /// collection.
        /// </summary>
        public const string AspnetLeaveFillingFormCollectionDelegate = "AspnetLeaveFillingFormCollectionDelegate";
        public const string AspnetAddFormParameterDelegate = "AspnetAddFormParameterDelegate";
        public const string AspnetCapturePostBodyDelegate = "AspnetCapturePostBodyDelegate";
        /// <summary>
        /// Enter and leave delegates bracket control rendering.
        /// </summary>
        public const string AspnetRenderControlEnterDelegate = "AspnetRenderControlEnterDelegate";
        public const string AspnetRenderControlLeaveDelegate = "AspnetRenderControlLeaveDelegate";
        public const string AspnetAssociateWithCurrentThreadDelegate = "AspnetAssociateWithCurrentThreadDelegate";
        public const string AspnetMvcControllerInvokeActionDelegate = "AspnetMvcControllerInvokeActionDelegate";
        public const string AspnetWebApiControllerInvokeActionDelegate = "AspnetWebApiControllerInvokeActionDelegate";
        /// <summary>
        /// WCF method invoker delegates come in async and sync variants.
        /// </summary>
        public const string AspnetWcf_AsyncMethodInvokerDelegate = "AspnetWcf_AsyncMethodInvokerDelegate";
        public const string AspnetWcf_SyncMethodInvokerDelegate = "AspnetWcf_SyncMethodInvokerDelegate";
        public const string AspnetGenerateResponseHeadersDelegate = "AspnetGenerateResponseHeadersDelegate";

        /* Condition sensor delegates */
        // technology event delegates (database, ldap, and web services events)
        public const string TechnologyEventDelegate = "TechnologyEventDelegate";
        /// <summary>
        /// These delegates are the specific technology event kinds under TechnologyEventDelegate.
        /// </summary>
        public const string DatabaseEventDelegate = "DatabaseEventDelegate";
        public const string LdapEventDelegate = "LdapEventDelegate";
        public const string WsEventDelegate = "WsEventDelegate";
        /// <summary>
        /// Named after the ShouldRequestBeAnalyzed get and set pair on IRequestContext.
        /// </summary>
        public const string GetShouldRequestBeAnalyzedDelegate = "GetShouldRequestBeAnalyzedDelegate";
        public const string SetShouldRequestBeAnalyzedDelegate = "SetShouldRequestBeAnalyzedDelegate";

        /// <summary>
        /// The same get and set pattern, here for the IsInsidePropagatorScope flag on
        /// IAssessContext.
        /// </summary>
        public const string GetIsInsidePropagatorScopeDelegate = "GetIsInsidePropagatorScopeDelegate";
        public const string SetIsInsidePropagatorScopeDelegate = "SetIsInsidePropagatorScopeDelegate";

        /* PropagationSensor delegates */
        public const string SensorEventDelegate = "SensorEventDelegate";

        /// <summary>
        /// Delegates for a potential sanitizer and a potential validator.
        /// </summary>
        public const string PotentialSanitizerDelegate = "PotentialSanitizerDelegate";
        public const string PotentialValidatorDelegate = "PotentialValidatorDelegate";

        /// <summary>
        /// Start and stop delegates bracket an analysis skip.
        /// </summary>
        public const string StartAnalysisSkipDelegate = "StartAnalysisSkipDelegate";
        public const string StopAnalysisSkipDelegate = "StopAnalysisSkipDelegate";

        /* Protect sensor delegates */
        public const string ProtectEventDelegate = "ProtectEventDelegate";
        /// <summary>
        /// The after-event counterpart of ProtectEventDelegate.
        /// </summary>
        public const string ProtectAfterEventDelegate = "ProtectAfterEventDelegate";
        
        public const string SignalRMapSignalRDelegate = "SignalRMapSignalRDelegate";

    }
}
