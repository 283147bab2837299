/*
 * Turns an ASMX SOAP request into a single data-flow source event. When the sensed object is a web
 * service handler, it uses reflection to read the handler's SOAP protocol and server method from
 * non-public fields, then builds a source event traced against the method's parameter
 * XmlSerializer. It also tags the current request activity with the platform and the service and
 * method names, plus the observed route signature when route coverage is on. It returns null when
 * the object, SOAP protocol or serializer is missing.
 */
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using DalteNo.CommonConfig;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Source;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.RouteCoverage;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
	public class CreateSourceEvent_AsmxSoap : ICreateSourceEvent
	{
		public CreateSourceEvent_AsmxSoap(IRequestContext requestContext, IConfig config)
		{
			_requestContext = requestContext;
			_config = config;
		}

		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			Logging.LogDebug(() => nameof(CreateSourceEvent_AsmxSoap));

			// The instrumented instance; without one there is no handler to inspect.
			var obj = context.ThisObject;
			if (obj == null) { return null; }

			// The handler type is resolved from the object's own assembly, and its protocol field
			// is read whether public or not.
			var protocol = obj.GetType().Assembly.GetType(
				"System.Web.Services.Protocols.WebServiceHandler")
				.GetField("protocol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
				.GetValue(obj);

			// The pattern match also rejects a null protocol, not just other protocol types.
			if (!(protocol is SoapServerProtocol serverProtocol)) { return null; }

			var serverMethod = typeof(SoapServerProtocol)
				.GetField("serverMethod", BindingFlags.Instance | BindingFlags.NonPublic)?
				.GetValue(serverProtocol) as SoapServerMethod;

			// A null serverMethod yields a null serializer here, so past the next check
			// serverMethod is known to be non-null.
			var serializer = serverMethod?.ParameterSerializer as XmlSerializer;
			if (serializer == null) { return null; }

			var tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

			var methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(
				ref context, rule.SigInfo, true, false);

			var sourceEvent = AssessEventFactory.CreateForSource(rule, methodSnapshot, assessContext);
			SourceTraceHelper.AddSourceTrace(serializer, sourceEvent, tagRanges, assessContext);

			var activity = _requestContext.Current.Activity;
			TraceHelper.SetPlatform("ASMX Web Service", _requestContext);
			var asmxServiceName = serverMethod.MethodInfo.DeclaringType.FullName;
			var asmxMethodName = serverMethod.MethodInfo.Name;
			// GetOrAdd keeps an existing entry, so the first value recorded for the activity wins.
			activity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, el => asmxServiceName);
			activity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, em => asmxMethodName);

			// The route signature is computed only when coverage is enabled in config.
			if (RouteCoverageUtils.IsEnabled(_config))
			{
				var observedSignature =
					WcfRouteDiscoverer.GetSignature(serverMethod.MethodInfo.DeclaringType, serverMethod.MethodInfo.MethodInfo);
				activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, en => observedSignature);
				Logging.LogDebug(() => $"Coverage - Observed operation method '{observedSignature}' on service {activity.Url}");
			}

			return new[] { sourceEvent };
		}

		public const string RuleId = "ASMX SOAP Sources";

		private readonly IRequestContext _requestContext;
		private readonly IConfig _config;
	}
}
