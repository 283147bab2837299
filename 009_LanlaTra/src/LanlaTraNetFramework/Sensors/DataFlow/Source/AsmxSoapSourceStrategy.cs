/*
 * Marks the XmlSerializer that an ASMX handler uses to read SOAP parameters as a data-flow source,
 * and records which service method the request reached. Execute reads the handler's non-public
 * protocol field by reflection, then that protocol's non-public serverMethod. It stops quietly if
 * either lookup or the parameter serializer comes back empty. A built event is registered with the
 * assess context under the serializer, and the platform, service type and method name are stored
 * on the current request activity. Only when route coverage is enabled in config is the method
 * signature computed and stored as well.
 */
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.RouteCoverage;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    /// <summary>
    /// Strategy for ASMX/SOAP web services
    /// </summary>
    public class AsmxSoapSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// Name of the rule handled by this strategy
        /// </summary>
        public const string RuleId = "ASMX SOAP Sources";

        /// <summary>
        /// requestContext supplies the current request activity; config is read only for the route
        /// coverage check at the end of Execute.
        /// </summary>
        private readonly IRequestContext requestContext;
        private readonly DalteNo.CommonConfig.IConfig config;
        private readonly SourceEventBuilder eventBuilder;
        private readonly AssessContextInserter assessContextInserter;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requestContext"></param>
        /// <param name="config"></param>
        /// <param name="eventBuilder"></param>
        /// <param name="assessContextInserter"></param>
        public AsmxSoapSourceStrategy(
            IRequestContext requestContext,
            DalteNo.CommonConfig.IConfig config,
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter) {

            this.requestContext = requestContext;
            this.config = config;
            this.eventBuilder = eventBuilder;
            this.assessContextInserter = assessContextInserter;
        }

        /// <inheritdoc />
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logging.LogDebug(() => $"CreateSourceEvent_AsmxSoap");

            object thisObject = context.ThisObject;

            // thisObject is the intercepted handler instance; without it there is nothing to
            // reflect on, so no event is produced.
            if (thisObject == null)
            {
                return;
            }

            // get the internal protocol from this WebServiceHandler
            FieldInfo protocolField = thisObject.GetType().Assembly
                .GetType("System.Web.Services.Protocols.WebServiceHandler")
                .GetField(
                    "protocol",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The field is looked up on WebServiceHandler itself, because GetField on a derived
            // handler type does not return a base class's private instance fields; a missing field
            // gives a null protocol and the next check returns.
            object protocolObject = protocolField == null ? null : protocolField.GetValue(thisObject);

            // Only a SoapServerProtocol is handled; any other protocol object, or null, ends
            // processing here.
            if (!(protocolObject is SoapServerProtocol soapServerProtocol))
            {
                return;
            }

            // get the internal server method
            FieldInfo serverMethodField = typeof(SoapServerProtocol).GetField(
                "serverMethod",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // serverMethod is also non-public; if the field is not found the value stays null and
            // the method returns below.
            object serverMethodObject = serverMethodField == null ? null : serverMethodField.GetValue(soapServerProtocol);

            SoapServerMethod soapServerMethod = serverMethodObject as SoapServerMethod;

            // A missing method or serializer ends processing, so past this check soapServerMethod
            // is non-null, which the MethodInfo reads below rely on.
            XmlSerializer parameterSerializer = soapServerMethod != null ? soapServerMethod.ParameterSerializer : null;

            if (parameterSerializer == null)
            {
                return;
            }

            // track with assess context - allows us to use other strategies on properties of this class
            LanlaTra.Model.Trace.AssessEvent sourceEvent = eventBuilder.BuildForObjectTarget(rule, parameterSerializer, ref context);
            // Only a non-null event is registered, keyed by the serializer instance itself so
            // later strategies can find it from that object.
            if (sourceEvent != null)
            {
                assessContextInserter.AddSource(parameterSerializer, sourceEvent);
            }

            // requestContext.Current is dereferenced without a check, so Execute expects to run
            // while a request is being served.
            RequestActivity currentActivity = this.requestContext.Current.Activity;

            TraceHelper.SetPlatform("ASMX Web Service", this.requestContext);

            string declaringTypeName = soapServerMethod.MethodInfo.DeclaringType.FullName;
            string name = soapServerMethod.MethodInfo.Name;

            // add supplemental data to the RequestActivity so it can be included in metadata, route coverage, etc.
            currentActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, (r) => declaringTypeName);
            currentActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, (r) => name);

            // With route coverage off, the service and method recorded above remain, but no route
            // signature is computed.
            if (!LanlaTra.RouteCoverage.RouteCoverageUtils.IsEnabled(this.config))
            {
                return;
            }

            // SoapServerMethod.MethodInfo is a LogicalMethodInfo, whose MethodInfo is the
            // reflected method; the signature is built by the WCF route discoverer, so ASMX routes
            // use the same signature format.
            string methodSignature = WcfRouteDiscoverer.GetSignature(soapServerMethod.MethodInfo.DeclaringType, soapServerMethod.MethodInfo.MethodInfo);

            // Stored under ObservedRouteSignature with the same keep-first GetOrAdd behaviour as
            // the service and method entries.
            currentActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, (r) => methodSignature);

            Logging.LogDebug(() => $"Coverage - Observed operation method '{methodSignature}' on service {currentActivity.Url}");
        }
    }
}
