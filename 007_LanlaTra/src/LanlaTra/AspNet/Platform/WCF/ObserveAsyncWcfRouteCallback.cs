/*
 * Records which method an asynchronous WCF dispatch is about to begin. It attaches that method,
 * together with the service implementation type, to the current request's activity through the WCF
 * data collector. The constructor finds the BeginMethod property of the framework's internal
 * AsyncMethodInvoker once, by reflection. Execute then reads that property from the invoker
 * instance on every call.
 */
using System;
using System.Reflection;
using System.ServiceModel.Dispatcher;
using DalteNo.Configurations.Runtime;
using DalteNo.Logs;
using NLog;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Platform.WCF
{
    public class ObserveAsyncWcfRouteCallback : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObserveAsyncWcfRouteCallback));
        public const string CallBackRuleName = "ObserveAsyncWcfRoute";
        private readonly IRequestContext _requestContext;
        private readonly IWcfDataCollector _wcfDataCollector;
        private readonly PropertyInfo _beginMethodProperty;

        public ObserveAsyncWcfRouteCallback(IRequestContext requestContext, IWcfDataCollector wcfDataCollector)
        {
            _requestContext = requestContext;
            _wcfDataCollector = wcfDataCollector;
            // When GetType finds no such type it returns null, and the GetProperty call then
            // throws. The catch logs the error and leaves _beginMethodProperty null, so Execute
            // does nothing.
            try
            {
                var requestProcessorType = typeof(IOperationInvoker).Assembly.GetType("System.ServiceModel.Dispatcher.AsyncMethodInvoker");
                _beginMethodProperty = requestProcessorType.GetProperty("BeginMethod", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Error initializing '{nameof(ObserveAsyncWcfRouteCallback)}.'");
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            if (_beginMethodProperty == null)
            {
                return;
            }

            // Outside a tracked request there is no activity to attach route data to.
            RequestData currentReq = _requestContext.Current;
            RequestActivity currentActivity = currentReq?.Activity;
            if (currentActivity == null)
            {
                return;
            }

            var asyncInvocator = context.ThisObject;
            // The property is read from the invoker instance on which the hooked call runs. A
            // value that is not a MethodInfo ends the call.
            var beginMethodInfo = _beginMethodProperty.GetValue(asyncInvocator, null) as MethodInfo;
            if (beginMethodInfo == null)
            {
                return;
            }

            // The runtime type of the first parameter is used as the implementation class. If that
            // parameter is null, null is passed on to the collector.
            var routeImplementationClass = context.ParamArray[0]?.GetType();

            _wcfDataCollector.SetPlatformAndRouteInformation(currentActivity, routeImplementationClass, beginMethodInfo);
        }
    }
}
