/*
 * Runs as a dataflow action on an ASMX REST handler binding call. When assessment is on, it marks
 * the request activity's platform as an ASMX web service and reads the bound web-method data from
 * the call's second argument. From that data it stores the service type's full name and the method
 * name as supplemental data. The private MethodInfo property it reads is found by reflection and
 * cached in a field. Two flags mirror configuration and are refreshed by the change handler until
 * Dispose unsubscribes it.
 */
using LanlaTra.Sensors.Model;
using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Asmx
{
	/// <summary>
	///     Dataflow action recording the ASMX service and method of the current request for route coverage.
	/// </summary>
	public class AsmxRestHandlerBindingCallbackAction : IDataflowAction, IDisposable
	{
		public const string CallbackRuleName = "AsmxRestHandlerBinding";
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AsmxRestHandlerBindingCallbackAction));
		private readonly IRouteSignatureBuilder _routeSignatureBuilder;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IConfiguration _config;
		/// <summary>
		/// True only when assess.enable is also true: assess off with route coverage on gives
		/// false, so the route-signature step is skipped.
		/// </summary>
		private bool _routeCoverageEnabled;
		private bool _assessEnable;
		/// <summary>
		/// Stays null until a call supplies an object of the expected type, so a mismatched first
		/// call leaves the lookup to be retried on later calls.
		/// </summary>
		private PropertyInfo _methodDataMethodInfo;

		public AsmxRestHandlerBindingCallbackAction(IThreadDataContainer threadDataContainer, IConfiguration config, IRouteSignatureBuilder routeSignatureBuilder)
		{
			this._threadDataContainer = threadDataContainer;
			this._config = config;
			this._assessEnable = _config.GetBoolValue("assess.enable");
			_routeCoverageEnabled = _assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
			this._config.ConfigChanged += ConfigChanged;
			this._routeSignatureBuilder = routeSignatureBuilder;
		}

		private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
			{
				_assessEnable = _config.GetBoolValue("assess.enable");
				_routeCoverageEnabled = _assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
			}
		}

		public void Execute(ref DataflowContext context)
		{
			if (!_assessEnable)
			{
				return;
			}

			var threadData = _threadDataContainer.ThreadData;
			threadData.RequestActivity?.SetPlatform("ASMX Web Service");

			// Any argument count other than two is ignored, but only after the platform has
			// already been set above.
			if (context.ParamArray.Length != 2)
			{
				return;
			}

			var webServiceMethodData = context.ParamArray[1];

			if (webServiceMethodData == null)
			{
				return;
			}

			if (_methodDataMethodInfo == null)
			{
				var webServiceMethodDataType = webServiceMethodData.GetType();
				if (webServiceMethodDataType.FullName == "System.Web.Script.Services.WebServiceMethodData")
				{
					_methodDataMethodInfo = webServiceMethodDataType.GetProperty("MethodInfo", BindingFlags.Instance | BindingFlags.NonPublic);
				}
			}

			PopulateAsmxProperties(webServiceMethodData, threadData.Request, threadData.RequestActivity);
		}

		public void Dispose()
		{
			_config.ConfigChanged -= ConfigChanged;
		}

		void PopulateAsmxProperties(object webServiceMethodData, RequestData request, RequestActivity requestActivity)
		{
			if (requestActivity == null)
			{
				return;
			}

			var methodInfoPropertyInfo = _methodDataMethodInfo;
			// If the property was never found, the value is null and the type test below exits
			// without recording anything.
			var methodInfoValue = methodInfoPropertyInfo == null ? null : methodInfoPropertyInfo.GetValue(webServiceMethodData);

			if (!(methodInfoValue is MethodInfo methodInfo))
			{
				return;
			}

			if (methodInfo.DeclaringType == null)
			{
				Logger.Warn($"DeclaringType is null for {methodInfo.Name}");
				return;
			}

			var methodInfoDeclaringTypeName = methodInfo.DeclaringType.FullName;

			requestActivity.AddOrUpdateSupplementalData(FindingProperties.AsmxService, methodInfoDeclaringTypeName);

			var methodInfoName = methodInfo.Name;

			requestActivity.AddOrUpdateSupplementalData(FindingProperties.AsmxMethod, methodInfoName);

			// Service and method names are recorded whenever assessment is on; only the route
			// signature depends on the coverage flag.
			if (!_routeCoverageEnabled)
			{
				return;
			}

			var routeSignature = _routeSignatureBuilder.CreateSignature(methodInfo.DeclaringType, methodInfo);

			requestActivity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, routeSignature);

			Logger.Trace(() => $"Coverage - Observed Observed ASMX REST operation method '{routeSignature}' on service {request?.Uri}");
		}
	}
}
