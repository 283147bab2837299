/*
 * Handles the callback for an MVC controller action invocation: it reads the controller context,
 * the second argument and the return value of the intercepted call, and records action, controller
 * and route names on the current request's activity. The RouteFinder that extracts them is built
 * lazily and kept for the instance's lifetime once its function forms are cached. When route
 * coverage is enabled it also records an observed route signature. Exceptions in the analysis are
 * logged, not rethrown.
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
	public class MvcControllerActionBindingCallbackAction : IDataFlowAction
	{
		public const string CallbackRuleName = "MvcControllerActionBinding";

		private readonly CallbackMethodRule callbackRule;
		private readonly IConfig config;
		private readonly IRequestContext request;
		private readonly IAssessContext assess;

		private RouteFinder routeFinder;

		public MvcControllerActionBindingCallbackAction(
			CallbackMethodRule callbackRule,
			IConfig config,
			IAgentContext agentContext)
		{
			this.callbackRule = callbackRule;
			this.config = config;
			request = agentContext.Request;
			assess = agentContext.Assess;
		}

		public void Execute(ref DataFlowContext context)
		{
			if (!request.ShouldRequestBeAnalyzed)
			{
				return;
			}

			var current = request.Current;

			if (current?.Activity == null)
			{
				Logging.LogWarning(() => "RequestActivity was null during MvcControllerActionBindingCallbackAction.");
				return;
			}

			// Indexes 0 and 1 are read below, so fewer than two arguments means nothing to
			// analyze.
			if (context.ParamArray.Length < 2)
			{
				return;
			}

			var methodContext = context.ParamArray[0];
			var methodInfo = context.ParamArray[1];
			var returnValue = context.ReturnObject;

			// A null controller context skips everything, including the platform tag.
			if (methodContext != null)
			{
				AnalyzeAndApply(methodContext, methodInfo, returnValue);
			}
		}

		/// <param name="controllerContext">
		/// The ControllerContext passed into the ControllerActionInvoker.InvokeAction() method for the current request
		/// https://msdn.microsoft.com/en-us/library/system.web.mvc.controlleractioninvoker.invokeaction(v=vs.118).aspx
		/// </param>
		private void AnalyzeAndApply(
			object controllerContext,
			object controllerDescriptor,
			object returnValue)
		{
			using (new ScopeHelper(assess))
			{
				try
				{
					var activity = request.Current.Activity;

					// The finder is stored only after TryCacheMvcFunctionForms succeeds, so a
					// failed attempt leaves the field null and the next call tries again with a
					// fresh instance.
					if (routeFinder == null)
					{
						var routeFinderInstance = new RouteFinder(assess);
						if (!routeFinderInstance.TryCacheMvcFunctionForms(controllerContext))
						{
							return;
						}
						routeFinder = routeFinderInstance;
					}

					// Set before the return-value check, so the platform is tagged even when no
					// action data is recorded.
					TraceHelper.SetPlatform("ASP.NET MVC", request);

					if (returnValue == null)
					{
						return;
					}

					string currentRoute = routeFinder.GetRoute(controllerContext);
					string currentController = routeFinder.GetControllerName(controllerContext);
					string currentAction = routeFinder.GetActionName(returnValue);

					// All three names must be non-empty; if any is missing, none of the three
					// entries is added.
					if (!string.IsNullOrEmpty(currentRoute))
					{
						if (!string.IsNullOrEmpty(currentController))
						{
							if (!string.IsNullOrEmpty(currentAction))
							{
								activity.SupplementalData.GetOrAdd(FindingProperties.MvcAction, a => currentAction);
								activity.SupplementalData.GetOrAdd(FindingProperties.MvcController, a => currentController);
								activity.SupplementalData.GetOrAdd(FindingProperties.MvcRoute, a => currentRoute);
							}
						}
					}

					if (!RouteCoverageUtils.IsEnabled(config))
					{
						return;
					}
					if (controllerContext == null)
					{
						return;
					}
					if (controllerDescriptor == null || string.IsNullOrEmpty(currentAction))
					{
						return;
					}

					string parameters = routeFinder.GetParameters(returnValue);

					// For controller Home, action Index and parameter text x this yields
					// Home.Index(x).
					string routeSignature = $"{currentController}.{currentAction}({parameters})";

					activity.SupplementalData.GetOrAdd(
						FindingProperties.ObservedRouteSignature,
						a => routeSignature);

					Logging.LogVerbose(
						() => "MvcControllerActionBindingCallbackAction.MvcControllerInvokeAction" +
							  $" - coverage observed {routeSignature}");
				}
				catch (Exception e)
				{
					Logging.LogError(
						() => string.Format(
							"{0}.{1} - Error getting MVC properties. Error: {2}.",
							nameof(MvcControllerActionBindingCallbackAction),
							"MvcControllerInvokeAction",
							e));
				}
			}
		}
	}
}
