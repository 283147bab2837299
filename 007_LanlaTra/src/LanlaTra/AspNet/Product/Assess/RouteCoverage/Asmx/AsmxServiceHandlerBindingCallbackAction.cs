/*
 * Runs as a dataflow callback on the ASMX web service handler. It tags the current request with
 * the invoked service class and method, and with an observed route signature when route coverage
 * is active. It reads the handler's protocol object through reflection, then the protocol's
 * logical method, and writes the results as supplemental data on the thread's request activity.
 * Two flags mirror configuration and are refreshed through the ConfigChanged event, which Dispose
 * unsubscribes from.
 */
using LanlaTra.Sensors.Model;
using System;
using System.Reflection;
using System.Web.Services.Protocols;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using RequestData = LanlaTra.Model.Http.RequestData;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Asmx
{
    public class AsmxServiceHandlerBindingCallbackAction : IDataflowAction, IDisposable
    {
        public const string CallbackRuleName = "AsmxServiceHandlerBinding";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AsmxServiceHandlerBindingCallbackAction));

        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IConfiguration _config;
        
        /// <summary>
        /// True only when assess is off and agent.route_coverage.enable is on; with assess on it
        /// stays false whatever the route coverage setting is.
        /// </summary>
        private bool _routeCoverageEnabled;
        private bool _assessEnable;

        private FieldInfo _protocolField;
        private PropertyInfo _protocolMethodInfo;

        public AsmxServiceHandlerBindingCallbackAction(
            IThreadDataContainer threadDataContainer,
            IConfiguration config,
            IRouteSignatureBuilder routeSignatureBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _config = config;
            _routeSignatureBuilder = routeSignatureBuilder;
            _config.ConfigChanged += OnConfigChanged;
            _assessEnable = _config.GetBoolValue("assess.enable");
            _routeCoverageEnabled = !_assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Recomputes both flags only when one of the two keys changed; they are derived together
        /// because the route coverage flag depends on assess.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                _assessEnable = _config.GetBoolValue("assess.enable");
                _routeCoverageEnabled = !_assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }

        public void Execute(ref DataflowContext context)
        {
            // Returns early only while both assess and route coverage are off.
            if (!_assessEnable && !_routeCoverageEnabled)
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            var request = threadData.Request;
            var requestActivity = threadData.RequestActivity;
            // The platform is set before the handler null check, so it is recorded even when no
            // service details can be found.
            requestActivity?.SetPlatform("ASMX Web Service");

            var webServiceHandler = context.ThisObject;
            if (webServiceHandler == null)
            {
                return;
            }

            // The reflection lookups run on the first call that reaches here and are cached in the
            // two fields for later calls. The protocol field is looked up on the WebServiceHandler
            // type taken from the handler's own assembly. MethodInfo is a non-public property of
            // ServerProtocol.
            if (_protocolField == null)
            {
                var webServiceHandlerType = webServiceHandler.GetType().Assembly.GetType("System.Web.Services.Protocols.WebServiceHandler");
                _protocolField = webServiceHandlerType.GetField("protocol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _protocolMethodInfo = typeof(ServerProtocol).GetProperty("MethodInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            var protocolFromCallback = _protocolField?.GetValue(webServiceHandler);
            // A field value that is not a ServerProtocol becomes null, and PopulateAsmxProperties
            // then records nothing.
            var protocol = protocolFromCallback as ServerProtocol;
            PopulateAsmxProperties(protocol, request, requestActivity);
        }

        private void PopulateAsmxProperties(ServerProtocol protocol, RequestData request, RequestActivity requestActivity)
        {
            // All three are required: the protocol supplies the method, the activity receives the
            // data and the request appears in the trace message.
            if (protocol == null || request == null || requestActivity == null)
            {
                return;
            }

            var logicalMethod = _protocolMethodInfo?.GetValue(protocol) as LogicalMethodInfo;
            if (logicalMethod == null)
            {
                return;
            }

            var serviceClass = logicalMethod.DeclaringType?.FullName;
            var serviceMethod = logicalMethod.Name;

            // handle these requests internally and already captured by the parent asmx)
            if (serviceClass == "System.Web.Services.Protocols.DocumentationServerProtocol")
            {
                return;
            }

            requestActivity.AddOrUpdateSupplementalData(FindingProperties.AsmxService, serviceClass);
            requestActivity.AddOrUpdateSupplementalData(FindingProperties.AsmxMethod, serviceMethod);

            // With assess on, only the service and method are recorded; the route signature below
            // is added only when route coverage runs without assess.
            if (!_routeCoverageEnabled)
            {
                return;
            }

            // The signature is built from the reflected MethodInfo and its declaring type, not
            // from the logical method's DeclaringType used for the service name above.
            string routeSignature = _routeSignatureBuilder.CreateSignature(logicalMethod.MethodInfo.DeclaringType, logicalMethod.MethodInfo);
            requestActivity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, routeSignature);
            Logger.Trace(
                () =>
                {
                    return $"Coverage - Observed Observed ASMX Web operation method '{routeSignature}' on service {request?.Uri}";
                });
        }
        
        /// <summary>
        /// Detaches the config handler so later configuration changes no longer reach this instance
        /// or update its flags.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
