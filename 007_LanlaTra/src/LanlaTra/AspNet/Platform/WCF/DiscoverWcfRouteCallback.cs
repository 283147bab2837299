using System;
using System.Reflection;
using System.ServiceModel.Dispatcher;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.AspNet.Platform.WCF
{
    /// <summary>
    /// This rule is a Route Discovery (Analysis-only) rule that examines
    /// the DispatchRuntime arguments on entry and attempts to extract
    /// route information for WCF.
    /// </summary>
    public class DiscoverWcfRouteCallback : IDataFlowAction
    {
        /// <summary>
        /// Route discovery rule for synchronous WCF operations, the counterpart of the async rule
        /// that reads BeginMethod.
        /// </summary>
        public const string CallBackRuleName = "DiscoverWcfRoute";
        private readonly PropertyInfo _methodProperty;
        private readonly IRequestContext _requestContext;
        private readonly IWcfDataCollector _wcfDataCollector;

        public DiscoverWcfRouteCallback(IRequestContext requestContext, IWcfDataCollector wcfDataCollector)
        {
            _requestContext = requestContext;
            _wcfDataCollector = wcfDataCollector;
            try
            {
                var syncInvokerType =
                    typeof(IOperationInvoker).Assembly.GetType("System.ServiceModel.Dispatcher.SyncMethodInvoker");
                // GetProperty throws when the type lookup found nothing; the catch leaves
                // _methodProperty null, and every later Execute call then returns at once.
                _methodProperty = syncInvokerType.GetProperty("Method",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Error initializing '{nameof(DiscoverWcfRouteCallback)}.' Error:{ex}");
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            // Reflection failed to set up correctly
            if (_methodProperty == null)
                return;

            // context.ThisObject should be the SyncMethodInvoker - get the methodInfo that it invokes from there
            if (_requestContext.Current?.Activity is RequestActivity activity)
            {
                // The invoker is read through a non-public property, so any other kind of
                // ThisObject makes GetValue throw instead of returning null.
                var invoker = context.ThisObject;

                // Nothing is recorded unless the property yields a MethodInfo and a request
                // activity exists; ParamArray[0] must be non-null or GetType throws.
                if (_methodProperty.GetValue(invoker, null) is MethodInfo methodInfo)
                    _wcfDataCollector.SetPlatformAndRouteInformation(activity, context.ParamArray[0].GetType(),
                        methodInfo);
            }
        }
    }
}
