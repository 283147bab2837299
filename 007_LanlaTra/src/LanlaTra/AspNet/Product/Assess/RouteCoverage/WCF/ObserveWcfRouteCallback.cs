/*
 * Reports which service method a synchronous WCF call invokes. The constructor resolves two things
 * by reflection: the Method property of the framework's SyncMethodInvoker, and the nested
 * HttpGetImpl type of ServiceMetadataExtension. Each Execute needs the current thread's request
 * and activity, then reads the invoked method from the intercepted invoker. It passes that method
 * to the WCF data collector with the runtime type of the first argument. Calls whose first
 * argument is exactly the HttpGetImpl type are not reported, which keeps metadata GET handling out
 * of the routes.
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
    /// Observe call back for WCF Endpoints. WCF route type identification-
    /// WCF Endpoint - Synchronous Endpoint implements IOperationInvoker
    /// dataflow context information :
    /// ParamArray[0] = first param in called method which is called on endpoint
    ///                 listening to request.
    /// ParamArray[1] = second param in called method which is called on endpoint
    ///                 listening to request.
    /// </summary>
    public class ObserveWcfRouteCallback : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObserveWcfRouteCallback));

        public const string CallBackRuleName = "ObserveWcfRoute";
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IWcfDataCollector _wcfDataCollector;
        private readonly PropertyInfo _methodProperty;
        /// <summary>
        /// Stays null if the nested type is not found, or if the first lookup throws before it is
        /// reached.
        /// </summary>
        private readonly Type _metadataDispatcherType;

        public ObserveWcfRouteCallback(IThreadDataContainer threadDataContainer, IWcfDataCollector wcfDataCollector)
        {
            _threadDataContainer = threadDataContainer;
            _wcfDataCollector = wcfDataCollector;
            try
            {
                Assembly asmWithOperationInvoker = typeof(IOperationInvoker).Assembly;

                // If this type is missing, GetProperty throws and both fields stay null. Execute
                // then returns at its first check.
                Type invokerType = asmWithOperationInvoker.GetType("System.ServiceModel.Dispatcher.SyncMethodInvoker");
                _methodProperty = invokerType.GetProperty("Method",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                _metadataDispatcherType =
                    asmWithOperationInvoker.GetType("System.ServiceModel.Description.ServiceMetadataExtension+HttpGetImpl");
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error initializing 'ObserveWcfRouteCallback.'");
            }
        }

        public void Execute(ref DataflowContext context)
        {
            if (_methodProperty == null)
            {
                return;
            }
            IThreadData callData = _threadDataContainer.ThreadData;
            if (callData.Request == null || callData.RequestActivity == null)
            {
                return;
            }

            object methodInvoker = context.ThisObject;
            // The invoker instance exposes the service method it calls, which is read through the
            // reflected property.
            MethodInfo methodCalled = _methodProperty.GetValue(methodInvoker, null) as MethodInfo;
            if (methodCalled == null)
            {
                return;
            }

            object platformObject = context.ParamArray[0];
            Type platformType = (platformObject != null) ? platformObject.GetType() : null;
            // This is an exact type match, so subclasses of the metadata type are still reported.
            // When the metadata type was not found, a null first argument matches the null field
            // and is skipped.
            if (platformType != _metadataDispatcherType)
            {
                _wcfDataCollector.SetPlatformAndRouteInformation(callData.Request, 
                    callData.RequestActivity, platformType, methodCalled);
            }
        }
    }
}
