/*
 * Turns the parameter serializer of the SOAP method an ASMX handler is about to run into a
 * data-flow source. It walks reflection links: handler to its protocol field, SoapServerProtocol
 * to its serverMethod field, then SoapServerMethod to its ParameterSerializer. If any link is
 * missing, it returns without doing anything. Once a source is built, it records the platform,
 * service and method names on the current request activity. When route discovery is enabled, it
 * also records the observed route signature there. _shouldDiscoverRoute is computed from config in
 * the constructor and recomputed by OnConfigChanged.
 */
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Utility;
using NLog;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.RouteCoverage;

namespace LanlaTraNetFramework.Assess.DataFlow.Source
{
    public class AsmxSoapSourceStrategy : ISourceStrategy
    {
        public const string RuleId = "ASMX SOAP Sources";

        // DI
        private readonly IRequestContext _requestContext;
        private readonly IConfiguration  _config;
        private readonly SourceEventBuilder  _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// True only when assess is disabled and route coverage is enabled, for example
        /// assess.enable=false with agent.route_coverage.enable=true.
        /// </summary>
        private bool _shouldDiscoverRoute;

        public AsmxSoapSourceStrategy(IRequestContext requestContext,
                                      IConfiguration config,
                                      SourceEventBuilder eventBuilder,
                                      AssessContextInserter assessContextInserter)
        {
            _requestContext = requestContext;
            _config = config;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;

            // The subscription keeps _shouldDiscoverRoute in step with later config changes; the
            // line after it sets the initial value.
            _config.ConfigChanged += OnConfigChanged;
            _shouldDiscoverRoute = !_config.GetBoolValue( "assess.enable" ) &&
                                  _config.GetBoolValue( "agent.route_coverage.enable" );
        }

        public void Execute( SourceRule rule, ref DataFlowContext context, object target )
        {
            Logging.LogDebug( () => nameof(AsmxSoapSourceStrategy) );

            // ThisObject is treated as the WebServiceHandler whose non-public protocol field is
            // read below.
            var webServiceHandler = context.ThisObject;
            if ( webServiceHandler == null )
            {
                return;
            }

            // Get ASMX 'protocol' field.  Factored as field instead of method so it's easier to null check
            var protocolField = webServiceHandler.GetType().Assembly.
                GetType( "System.Web.Services.Protocols.WebServiceHandler" ).
                GetField(
                    "protocol",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public );
            // If the field lookup yields null, protocol is null and the type check below returns
            // early.
            var protocol = protocolField?.GetValue( webServiceHandler );
            // Any protocol object that is not a SoapServerProtocol ends processing here.
            if ( protocol is not SoapServerProtocol serverProtocol )
            {
                return;
            }

            // Get SoapServerProtocol 'serverMethod' field.  Factored as field instead of method since it's easier to null check.
            var methodField = typeof( SoapServerProtocol ).GetField(
                "serverMethod",
                BindingFlags.NonPublic | BindingFlags.Instance );
            var serverMethod = methodField?.GetValue( serverProtocol );
            // Without a SoapServerMethod there is no serializer to mark, so nothing is recorded.
            if ( serverMethod is not SoapServerMethod method )
            {
                return;
            }

            // Work backwards finding the serializer
            var serializer = method.ParameterSerializer;
            if ( serializer == null )
            {
                return;
            }

            // The serializer object itself is the source target; a null source skips insertion,
            // but request metadata is still recorded below.
            var source = _eventBuilder.BuildForObjectTarget( rule, serializer, ref context );
            if ( source != null )
            {
                _assessContextInserter.AddSource( serializer, source );
            }

            // Platform, service, method and route data are written only when the request has an
            // activity to carry them.
            var requestActivity = _requestContext.Current?.Activity;
            if ( requestActivity == null )
            {
                return;
            }

            TraceHelper.SetPlatform( "ASMX Web Service", _requestContext );
            // method.MethodInfo is a LogicalMethodInfo, so DeclaringType and Name describe the web
            // service method being invoked.
            var methodDeclaringName = method.MethodInfo.DeclaringType.FullName;
            var methodName = method.MethodInfo.Name;
            requestActivity.SupplementalData.GetOrAdd(
                FindingProperties.AsmxService,
                s => methodDeclaringName );
            requestActivity.SupplementalData.GetOrAdd( FindingProperties.AsmxMethod, s => methodName );

            if ( _shouldDiscoverRoute )
            {
                // The signature is built from the declaring type and the underlying reflection
                // MethodInfo (MethodInfo.MethodInfo).
                var observedAsmxRoute = WcfRouteDiscoverer.GetSignature(
                    method.MethodInfo.DeclaringType,
                    method.MethodInfo.MethodInfo );
                requestActivity.SupplementalData.GetOrAdd(
                    FindingProperties.ObservedRouteSignature,
                    s => observedAsmxRoute );
                Logging.LogDebug(
                    () => $"Coverage - Observed operation method '{observedAsmxRoute}' on service {requestActivity.Url}" ); // Put message call at end to ensure observedAsmxRoute is set
            }
        }

        /// <summary>
        /// Changes to other keys are ignored; the flag is recomputed only when one of the two keys
        /// it depends on changes.
        /// </summary>
        private void OnConfigChanged( object sender, ConfigValuesChangedEventArgs e )
        {
            if ( e.ChangedContainsAny( "assess.enable", "agent.route_coverage.enable" ) )
            {
                _shouldDiscoverRoute = !_config.GetBoolValue( "assess.enable" ) &&
                                      _config.GetBoolValue( "agent.route_coverage.enable" );
            }
        }
    }
}
