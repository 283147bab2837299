/*
 * Turns an intercepted ASMX web service request into a data-flow source. Through reflection it
 * reaches the handler's SOAP protocol object, then its server method, and registers that method's
 * parameter serializer as a tracked source. It then tags the current request activity with the
 * platform name and the service type and method name. When route coverage is enabled, it also
 * records the observed route signature. Execute returns early with no effect when the handler,
 * protocol or serializer cannot be found.
 */
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Http.Model;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.Trace;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using LanlaTraNetFramework.RouteCoverage;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    /// <summary>
    /// Returns a new <see cref="ISourceStrategy"/> that builds an attack source from a <see cref="SoapServerMessage"/>
    /// that parses a SOAP message into .NET values.
    /// </summary>
    public class AsmxSoapSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// SourceStrategySelector compares a rule's Name with this value to route that rule to this
        /// strategy, so the text must match the policy's rule name exactly.
        /// </summary>
        public const string RuleId = "ASMX SOAP Sources";
        private readonly IRequestContext _requestContext;
        private readonly IConfig _config;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public AsmxSoapSourceStrategy(
            IRequestContext requestContext,
            IConfig config,
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            _requestContext = requestContext;
            _config = config;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logging.LogDebug(() => "CreateSourceEvent_AsmxSoap");
            // ThisObject is the instance the hooked method ran on; with no instance there is
            // nothing to inspect.
            var request = context.ThisObject;

            if (request == null)
            {
                return;
            }

            // The handler type is looked up by name in the assembly that defines the request's
            // type, and its 'protocol' field, public or not, is read from the request object.
            var soapProtocol = request.GetType().Assembly
                .GetType("System.Web.Services.Protocols.WebServiceHandler")
                .GetField("protocol", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(request);

            // The type test also fails on null, so a different protocol or an unset field ends the
            // method here.
            if (!(soapProtocol is SoapServerProtocol))
            {
                return;
            }

            var serverMethod = typeof(SoapServerProtocol)
                .GetField("serverMethod", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(soapProtocol) as SoapServerMethod;

            var serializer = serverMethod?.ParameterSerializer;
            if (serializer == null)
            {
                return;
            }

            // Create data flow node containing the serializer that will be added to the workflow.
            AssessEvent nodeEvent = _eventBuilder.BuildForObjectTarget(rule, serializer, ref context);
            // A null event only skips registering the serializer; the activity is still tagged
            // with platform and service data below.
            if (nodeEvent != null)
            {
                _assessContextInserter.AddSource(serializer, nodeEvent);
            }

            var activity = _requestContext.Current.Activity;
            TraceHelper.SetPlatform("ASMX Web Service", _requestContext);

            // Get service data
            Type serviceType = serverMethod.MethodInfo.DeclaringType;
            var service = serviceType.FullName;
            var method = serverMethod.MethodInfo.Name;
            activity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, _ => service);
            activity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, _ => method);

            // Route Coverage
            if (RouteCoverageUtils.IsEnabled(_config))
            {
                // DeclaringType and MethodInfo come from the server method's LogicalMethodInfo,
                // and the signature is built by the WCF route discoverer, so ASMX and WCF routes
                // share one signature format.
                var classType = serverMethod.MethodInfo.DeclaringType;
                var methodInfo = serverMethod.MethodInfo.MethodInfo;
                var signature = WcfRouteDiscoverer.GetSignature(classType, methodInfo);
                activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => signature);
                Logging.LogDebug(() => $"Coverage - Observed operation method '{signature}' on service {activity.Url}");
            }
        }
    }
}
