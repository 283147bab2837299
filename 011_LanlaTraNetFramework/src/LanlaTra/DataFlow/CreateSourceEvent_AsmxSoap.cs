using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using LanlaTra.Sensors;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Used for supplying a source to the Assessment module.
    /// This class provides specificly the soap style asmx source.
    /// This is in support of a unique design for unencrypted asmx functionality when using SOAP1.1 protocol.
    /// </summary>
    public class CreateSourceEvent_AsmxSoap : ICreateSourceEvent
    {
        /// <summary>
        /// for describing how much the sensor will share on events it processes
        /// </summary>
        private readonly SensorsInitState _sensorState;
        private readonly IRequestContext _requestContext;

        /// <summary>
        /// constructor, takes an indicator of how much the sensors should capture for stack traces and other event info.
        /// also takes a dependency for requestcontext
        /// </summary>
        public CreateSourceEvent_AsmxSoap(SensorsInitState sensorState, IRequestContext requestContext)
        {
            _sensorState = sensorState;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Instantiated when the sensor event has occured due to hooking into the CLR.
        /// Executes plugin.
        /// </summary>
        /// <param name="rule">rule associated with the point of interest in the runtime that was hooked</param>
        /// <param name="context">values of the runtime that allow us to perform our analysis</param>
        /// <param name="assessContext">data bucket specific to assess module.  includes tracemap</param>
        /// <returns>new source events which will be included in the finding</returns>
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            Logging.LogDebug("CreateSourceEvent_AsmxSoap");

            // check whether asmx post input
            if (context.ThisObject == null)
            {
                return null;
            }

            // get soap protocol from the context of asmx
            object container = context.ThisObject;
            // The handler type is looked up by name in the handler's own assembly and its protocol
            // field is read by reflection. A missing type or field gives null and ends processing
            // below.
            object protocol = container.GetType().Assembly.GetType("System.Web.Services.Protocols.WebServiceHandler").GetField("protocol", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(container);
            // Only SOAP requests are sourced here. Other ASMX protocols such as HTTP GET or POST
            // fall out with no event.
            if (!(protocol is SoapServerProtocol))
            {
                return null;
            }

            // parse protocol to get serializer
            object serverMethod = typeof(SoapServerProtocol).GetField("serverMethod", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(protocol);
            if (serverMethod == null)
            {
                return null;
            }
            // serverMethod is read as a plain object, so it is null-checked and then type-checked
            // before its members are used.
            SoapServerMethod mi = serverMethod as SoapServerMethod;
            if (mi == null)
            {
                return null;
            }
            // The parameter serializer is the object that gets traced as the source, so without it
            // there is nothing to tag.
            XmlSerializer xmlParameterSerializer = mi.ParameterSerializer;
            if (xmlParameterSerializer == null)
            {
                return null;
            }

            // create tag ranges
            TagRanges tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

            // Capture source
            MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(
                ref context, rule.SigInfo, _sensorState.EnablePropagatorStackTraces, false);
            // The snapshot captures the hooked call, with stack traces only when the sensor state
            // enables them.
            AssessEvent sourceEvent = AssessEventFactory.CreateForSource(rule, snapshot, assessContext);

            // Add source trace
            SourceTraceHelper.AddSourceTrace(xmlParameterSerializer, sourceEvent, tagRanges, assessContext);

            // Set platform headers and route coverage information
            RequestActivity activity = _requestContext.Current.Activity;

            // This overrides any platform set earlier from the request handler, because the SOAP
            // method is a more precise signal.
            TraceHelper.SetPlatform("ASMX Web Service", _requestContext);
            string asmxService = mi.MethodInfo.DeclaringType.FullName;
            string asmxMethodName = mi.MethodInfo.Name;
            // GetOrAdd keeps the first service and method name recorded for the activity, so later
            // calls in the same request do not replace them.
            activity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, (k) => asmxService);
            activity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, (k) => asmxMethodName);
            // Route coverage is read from config on every call, so a config change takes effect
            // without rebuilding this plugin.
            if (DalteNo.CommonConfig.Config.Instance.GetBoolValue("agent.route_coverage.enable"))
            {
                // The SOAP method signature is built with the same routine used for WCF
                // operations, so both report routes in one format.
                string routeSignature = WcfRouteDiscoverer.GetSignature(mi.MethodInfo.DeclaringType, mi.MethodInfo.MethodInfo);
                activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, (k) => routeSignature);
                Logging.Log(LoggingLevel.Debug, $"Coverage - Observed operation method '{routeSignature}' on service {activity.Url}");
            }

            // Exactly one source event is returned per SOAP call.
            return new AssessEvent[1] { sourceEvent };            
        }
    }
}
