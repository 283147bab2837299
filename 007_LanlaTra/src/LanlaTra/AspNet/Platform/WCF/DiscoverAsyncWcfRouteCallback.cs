/*
 * Records WCF route information for asynchronous service operations. The constructor looks up the
 * BeginMethod property of WCF's AsyncMethodInvoker type by reflection once. Each Execute call
 * reads that property from the invoker in context.ThisObject and passes the resulting method, the
 * type of the first argument and the current request activity to the WCF data collector.
 */
using System;
using System.Reflection;
using System.ServiceModel.Dispatcher;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.AspNet.Platform.WCF
{
    public class DiscoverAsyncWcfRouteCallback : IDataFlowAction
    {
        public const string CallBackRuleName = "DiscoverAsyncWcfRoute";
        private readonly PropertyInfo _beginMethodProperty;
        private readonly IRequestContext _requestContext;
        private readonly IWcfDataCollector _wcfDataCollector;

        public DiscoverAsyncWcfRouteCallback(IRequestContext requestContext, IWcfDataCollector wcfDataCollector)
        {
            _requestContext = requestContext;
            _wcfDataCollector = wcfDataCollector;
            try
            {
                var syncInvokerType =
                    typeof(IOperationInvoker).Assembly.GetType("System.ServiceModel.Dispatcher.AsyncMethodInvoker");
                // NonPublic is included so the property is found even if it is not public; a
                // missing type makes GetProperty throw, which the catch turns into a warning and a
                // null field.
                _beginMethodProperty = syncInvokerType.GetProperty("BeginMethod",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Error initializing '{nameof(DiscoverAsyncWcfRouteCallback)}.' Error:{ex}");
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            // Reflection failed to set up correctly
            if (_beginMethodProperty == null)
                return;

            // context.ThisObject should be the AsyncMethodInvoker - get the MethodInfo that it invokes from there
            if (_requestContext.Current?.Activity is RequestActivity activity)
            {
                var invoker = context.ThisObject;

                // Execute records nothing when the property value is not a MethodInfo, such as
                // when it is null.
                if (_beginMethodProperty.GetValue(invoker, null) is MethodInfo methodInfo)
                    _wcfDataCollector.SetPlatformAndRouteInformation(activity, context.ParamArray[0].GetType(),
                        methodInfo);
            }
        }
    }
}
