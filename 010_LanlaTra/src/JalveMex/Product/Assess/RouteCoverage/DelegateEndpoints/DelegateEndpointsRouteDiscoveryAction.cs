/*
 * Runs as a dataflow callback after an instrumented call returns. When the returned object is a
 * sequence of ASP.NET Core Endpoint objects, it asks the delegate endpoints build context to
 * signal every initialized application. Any other return value, including null, is only logged at
 * debug level.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints
{
    public class DelegateEndpointsRouteDiscoveryAction : IDataflowAction
    {
        #region Fields

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DelegateEndpointsRouteDiscoveryAction));

        private readonly IDelegateEndpointsBuildContext _delegateEndpointsBuildContext;

        #endregion Fields

        #region Properties

        public static string CallbackRuleName => "RouteDiscovery_NetCore_DelegateEndpoint";

        #endregion Properties

        #region Constructors

        public DelegateEndpointsRouteDiscoveryAction(IDelegateEndpointsBuildContext delegateEndpointsBuildContext)
        {
            _delegateEndpointsBuildContext = delegateEndpointsBuildContext;
        }

        #endregion Constructors

        #region Methods

        public void Execute(ref DataflowContext context)
        {
            // The type test also fails for null, so a null return never triggers a signal. The
            // endpoints themselves are not passed on, only the fact that they were built.
            if (context.ReturnObject is IEnumerable<Endpoint>)
            {
                _delegateEndpointsBuildContext.SignalDelegateEndpointsBuilt();
            }
            else
            {
                // For a null return, the ?. operator yields null and the message shows empty
                // quotes.
                Logger.Debug($"Returned object was unexpected type '{context.ReturnObject?.GetType()}'.");
            }
        }

        #endregion Methods
    }
}
