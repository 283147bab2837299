/*
 * Data-flow callback that checks a hooked call's return value. When the value is a sequence of
 * ASP.NET Core endpoints, it has the delegate endpoints build context signal that endpoints are
 * built. Any other value is only logged.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using Microsoft.AspNetCore.Http;
using NLog;
using ILogger = NLog.ILogger;

namespace JalveMex.RouteCoverage.DelegateEndpoints
{
	public class DelegateEndpointsRouteDiscoveryAction : IDataFlowAction
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DelegateEndpointsRouteDiscoveryAction));

		public static string CallbackRuleName => "RouteDiscovery_NetCore_DelegateEndpoint";

		private readonly IDelegateEndpointsBuildContext _delegateEndpointsBuildContext;

		public DelegateEndpointsRouteDiscoveryAction(IDelegateEndpointsBuildContext delegateEndpointsBuildContext)
		{
			_delegateEndpointsBuildContext = delegateEndpointsBuildContext;
		}

		public void Execute(ref DataFlowContext context)
		{
			if (context.ReturnObject is IEnumerable<Endpoint>)
			{
				_delegateEndpointsBuildContext.SignalDelegateEndpointsBuilt();
				return;
			}

			// A null return object also reaches this line, and the log then shows an empty type
			// name.
			Logger.Debug($"Returned object was unexpected type '{context.ReturnObject?.GetType()}'.");
		}
	}
}
