/*
 * Handles the callback for a Web API controller invocation: from the controller context in the
 * first argument it records action, controller and namespace on the current request's activity
 * and, when route coverage is enabled, an observed route signature. Like the MVC action, it builds
 * its RouteFinder lazily and keeps it only once caching the Web API function forms succeeds;
 * exceptions are logged and swallowed.
 */
using System;

using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
	public class WebApiInvokeCallbackAction : IDataFlowAction
	{
		public const string CallbackRuleName = "WebApiInvokeAction";

		private readonly IConfig config;

		private readonly IRequestContext request;

		private readonly IAssessContext assess;

		private RouteFinder routeFinder;

		public WebApiInvokeCallbackAction(IConfig config, IAgentContext agentContext)
		{
			this.config = config;
			request = agentContext.Request;
			assess = agentContext.Assess;
		}

		public void Execute(ref DataFlowContext context)
		{
			var current = request.Current;

			// Unlike the MVC action, a missing activity returns without a warning, and it is
			// checked before the analyze flag.
			if (current?.Activity == null)
			{
				return;
			}

			if (!request.ShouldRequestBeAnalyzed)
			{
				return;
			}

			// Only the first argument is used; an empty argument list or a null first argument
			// ends the callback.
			if (context.ParamArray.Length <= 0)
			{
				return;
			}

			if (context.ParamArray[0] is null)
			{
				return;
			}

			var methodContext = context.ParamArray[0];
			AnalyzeAndApply(methodContext);
		}

		private void AnalyzeAndApply(object controllerContext)
		{
			using (new ScopeHelper(assess))
			{
				try
				{
					var activity = request.Current.Activity;

					if (routeFinder == null)
					{
						var routeFinderInstance = new RouteFinder(assess);
						if (!routeFinderInstance.TryCacheWebApiFunctionForms(controllerContext))
						{
							return;
						}
						routeFinder = routeFinderInstance;
					}

					TraceHelper.SetPlatform("ASP.NET Web Api", request);

					// The namespace, not a route template, is stored under the WebApiRoute key.
					var configArea = routeFinder.GetNamespace(controllerContext);
					var configController = routeFinder.GetControllerName(controllerContext);
					var configAction = routeFinder.GetActionName(controllerContext);

					activity.SupplementalData.GetOrAdd(FindingProperties.WebApiAction, a => configAction);
					activity.SupplementalData.GetOrAdd(FindingProperties.WebApiController, a => configController);
					activity.SupplementalData.GetOrAdd(FindingProperties.WebApiRoute, a => configArea);

					// The three names above are recorded whether or not route coverage is on.
					if (!RouteCoverageUtils.IsEnabled(config))
					{
						return;
					}

					var parameters = routeFinder.GetParameters(controllerContext);

					// Unlike the MVC path, empty names still produce a signature: empty controller
					// and action with parameter text x give ".(x)".
					var routeSignature = $"{configController}.{configAction}({parameters})";

					activity.SupplementalData.GetOrAdd(
						FindingProperties.ObservedRouteSignature,
						a => routeSignature);

					Logging.LogVerbose(
						() => "WebApiInvokeCallbackAction.WebApiControllerInvokeAction" +
							  $" - coverage observed {routeSignature}");
				}
				catch (Exception e)
				{
					Logging.LogError(
						$"{nameof(WebApiInvokeCallbackAction)}.{"WebApiControllerInvokeAction"}: " +
						$"Error getting Web API properties. Error:{e}.");
				}
			}
		}
	}
}
