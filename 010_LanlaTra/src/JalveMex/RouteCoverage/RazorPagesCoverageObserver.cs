/*
 * Records which Razor Pages handler or page served the current request. It reads the page action
 * invoker's handler and page fields through reflection and stores a signature on the request
 * activity's supplemental data. Whether it is enabled depends on both reflected fields being found
 * and on configuration. That flag is recomputed on every config change until Dispose unsubscribes
 * the handler.
 */
using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Assess;
using LanlaTra.Model.Http;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors.DataFlow;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;
using LanlaTra.Sensors.Model;

namespace JalveMex.RouteCoverage
{
	public class RazorPagesCoverageObserver : IObserveRoute, IDisposable
	{
		private readonly FieldInfo _handlerField;
		private readonly FieldInfo _pageField;
		private readonly Type _pageActionInvokerType;
		private readonly MvcNetCoreRouteMapper _mapper;
		private readonly IRequestContext _requestContext;
		private bool _enabled;
		private readonly IConfiguration _config;

		public RazorPagesCoverageObserver(IConfiguration config, MvcNetCoreRouteMapper mapper, IRequestContext requestContext)
		{
			_mapper = mapper;

			_pageField = RouteCoverageReflectionHelper.GetPageActionInvokerPageField();
			_handlerField = RouteCoverageReflectionHelper.GetPageActionInvokerHandlerField();
			_config = config;

			// Determine enabled based on available fields and configured value
			_config.ConfigChanged += OnConfigChanged;
			_enabled = DetermineEnabled();

			_pageActionInvokerType = RouteCoverageReflectionHelper.GetPageActionInvokerType();
			_requestContext = requestContext;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			_enabled = DetermineEnabled();
		}

		private bool DetermineEnabled()
		{
			// Null fields mean reflection did not find the invoker's handler or page field. The
			// observer then stays disabled whatever the configuration says, which also keeps
			// ObserveRoute from calling GetValue on a null FieldInfo.
			return _handlerField != null && _pageField != null &&
				RouteCoverageUtils.IsEnabled(_config);
		}

		public void ObserveRoute(DataFlowContext context)
		{
			// This is an exact type comparison, not an assignability check, so only contexts whose
			// ThisObject is exactly the page action invoker type are handled.
			if (!_enabled || context.ThisObject.GetType() != _pageActionInvokerType)
			{
				return;
			}

			// Without a current request activity there is nowhere to store the signature, so
			// nothing is recorded.
			RequestActivity requestActivity = _requestContext.Current?.Activity;

			if (requestActivity is null)
			{
				return;
			}

			// When the handler field holds a HandlerMethodDescriptor, the signature comes from the
			// mapper for its MethodInfo; otherwise the page instance's type is used.
			var handler = _handlerField.GetValue(context.ThisObject) as HandlerMethodDescriptor;
			if (handler != null)
			{
				Logging.LogVerbose(() => $"{nameof(RazorPagesCoverageObserver)}.{nameof(ObserveRoute)}: {handler}, {handler.HttpMethod} {handler.Name}, {handler.MethodInfo}");

				string sig = _mapper.GetSignatureForHandlerMethod(handler.MethodInfo);
				TraceHelper.SetPlatform("ASP.NET Core Razor Pages", _requestContext);
				// AddOrUpdate replaces any earlier signature, so the last route observed for the
				// request is the one kept.
				requestActivity.SupplementalData.AddOrUpdate(FindingProperties.ObservedRouteSignature, sig, (k, v) => sig);
				Logging.LogVerbose(() => $"RazorPagesCoverageObserver.ObserveRoute detected route coverage - {sig}");
			}
			else
			{
				var page = _pageField.GetValue(context.ThisObject);
				if (page != null)
				{
					// Without a handler, the page is identified by its namespace-qualified type
					// name rather than a method signature.
					string sig = page.GetType().FullName;
					TraceHelper.SetPlatform("ASP.NET Core Razor Pages", _requestContext);
					requestActivity.SupplementalData.AddOrUpdate(FindingProperties.ObservedRouteSignature, sig, (k, v) => sig);
					Logging.LogVerbose(() => $"RazorPagesCoverageObserver.ObserveRoute detected route coverage - {sig}");
				}
			}
		}

		public void Dispose()
		{
			// Unsubscribing drops the configuration's reference to this observer and stops further
			// recomputation of the enabled flag.
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
