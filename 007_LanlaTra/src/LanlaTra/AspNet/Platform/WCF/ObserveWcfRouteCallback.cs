/*
 * Does the same for synchronous WCF operations. On each dispatch it reads the target MethodInfo
 * from the framework's internal SyncMethodInvoker through a cached reflection property. Unless the
 * call belongs to the metadata GET handler, it passes that method, the service implementation type
 * and the current request activity to the WCF data collector. The reflection setup runs once, in
 * the constructor.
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
    /// <summary>
    ///  Callback to handle the observation of incoming WCF requests.
    /// </summary>
    public class ObserveWcfRouteCallback : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObserveWcfRouteCallback));
        public const string CallBackRuleName = "ObserveWcfRoute";
        private readonly IRequestContext _requestContext;
        private readonly IWcfDataCollector _wcfDataCollector;
        private readonly PropertyInfo _methodProperty;
        private readonly Type _metadataDispatcherType;

        public ObserveWcfRouteCallback(IRequestContext requestContext, IWcfDataCollector wcfDataCollector)
        {
            _requestContext = requestContext;
            _wcfDataCollector = wcfDataCollector;
            // If the SyncMethodInvoker lookup fails, it throws before either field is set, so both
            // stay null and Execute returns at once. If only the nested HttpGetImpl type is
            // missing, just _metadataDispatcherType stays null.
            try
            {
                var identifySyncWcfMethodAssembly = typeof(IOperationInvoker).Assembly;
                var syncMethodInvokerClass = identifySyncWcfMethodAssembly.GetType("System.ServiceModel.Dispatcher.SyncMethodInvoker");
                _methodProperty = syncMethodInvokerClass.GetProperty("Method", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                _metadataDispatcherType = identifySyncWcfMethodAssembly.GetType("System.ServiceModel.Description.ServiceMetadataExtension+HttpGetImpl");
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Error initializing '{nameof(ObserveWcfRouteCallback)}.'");
            }
        }

        /// <summary>
        ///  Executes the actions to obtain WCF metadata to be used in the analysis and routing of this route.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            if (_methodProperty == null)
            {
                return;
            }

            RequestData currentReq = _requestContext.Current;
            RequestActivity currentActivity = currentReq?.Activity;
            if (currentActivity == null)
            {
                return;
            }

            var syncInvocator = context.ThisObject;
            // A property value that is not a MethodInfo, including null, ends the call.
            if (!(_methodProperty.GetValue(syncInvocator, null) is MethodInfo methodInfo))
            {
                return;
            }

            var routeImplementationClass = context.ParamArray[0]?.GetType();
            // Calls handled by the metadata HTTP GET implementation are not recorded as routes.
            // When _metadataDispatcherType is null, this check also matches a null first parameter
            // and returns.
            if (routeImplementationClass == _metadataDispatcherType)
            {
                return;
            }

            _wcfDataCollector.SetPlatformAndRouteInformation(currentActivity, routeImplementationClass, methodInfo);
        }
    }
}
