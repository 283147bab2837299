/*
 * Reports which service method an asynchronous WCF call began. The constructor looks up the
 * BeginMethod property on the framework's AsyncMethodInvoker type once, by reflection. Each
 * Execute reads that property from the intercepted invoker and passes the method to the WCF data
 * collector. It also passes the current thread's request and activity, and the runtime type of the
 * first argument. If the reflection lookup fails, or the thread has no request or activity, the
 * call is ignored.
 */
using LanlaTra.Instrumentation;
using System;
using System.Reflection;
using System.ServiceModel.Dispatcher;
using DalteNo.Logs;
using NLog;


namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF
{
    /// <summary>
    /// Handles Async WCF route analysis. WCF route type identification-
    /// Async WCF Endpoint - Async Endpoint implements IAsyncResult
    /// </summary>
    public class ObserveAsyncWcfRouteCallback : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObserveAsyncWcfRouteCallback));

        public const string CallBackRuleName = "ObserveAsyncWcfRoute";
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IWcfDataCollector _wcfDataCollector;
        /// <summary>
        /// Left null when the lookup in the constructor fails, and Execute treats null as "do
        /// nothing".
        /// </summary>
        private readonly PropertyInfo _beginMethodProperty;

        public ObserveAsyncWcfRouteCallback(IThreadDataContainer threadDataContainer, IWcfDataCollector wcfDataCollector)
        {
            _threadDataContainer = threadDataContainer;
            _wcfDataCollector = wcfDataCollector;
            try
            {
                // If the type is absent, GetType returns null and GetProperty throws. The catch
                // below then logs the error and leaves the property null.
                Type asyncInvokerType = typeof(IOperationInvoker).Assembly.GetType("System.ServiceModel.Dispatcher.AsyncMethodInvoker");
                _beginMethodProperty = asyncInvokerType.GetProperty("BeginMethod",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error initializing 'ObserveAsyncWcfRouteCallback.'");
            }
        }

        public void Execute(ref DataflowContext context)
        {
            if (_beginMethodProperty == null)
            {
                return;
            }

            // The per-thread data ties this call to the request being served on the same thread.
            IThreadData callData = _threadDataContainer.ThreadData;
            if (callData.Request == null || callData.RequestActivity == null)
            {
                return;
            }

            object invokerInstance = context.ThisObject;
            // The target is the intercepted invoker instance, which holds the service method that
            // the call begins.
            MethodInfo beginMethodCalled = _beginMethodProperty.GetValue(invokerInstance, null) as MethodInfo;
            if (beginMethodCalled == null)
            {
                return;
            }

            // A null first argument is passed on as a null platform type rather than stopping the
            // report.
            object platformObject = context.ParamArray[0];
            Type platformType = (platformObject != null) ? platformObject.GetType() : null;
            _wcfDataCollector.SetPlatformAndRouteInformation(callData.Request, callData.RequestActivity,
                platformType, beginMethodCalled);
        }
    }
}
