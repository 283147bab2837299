using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess;
using JalveMex.RouteCoverage.Observers;

namespace JalveMex.Assess.DataFlow
{
    /// <summary>
    /// The <see cref="IDataFlowAction"/> which is called on .net callbacks.
    /// </summary>
    public class NetCoreCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// The <see cref="IAssessScopeHelper"/> instance.
        /// </summary>
        private readonly IAssessScopeHelper _assessScopeHelper;

        /// <summary>
        /// The corresponding route observer for specific callback rule
        /// </summary>
        private readonly IObserveRoute _routeObserver;
        
        /// <summary>
        /// The callback rule.
        /// </summary>
        private CallbackMethodRule Rule { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetCoreCallbackAction"/> class.
        /// </summary>
        public NetCoreCallbackAction(CallbackMethodRule callbackRule, IAssessScopeHelper assessScopeHelper, IList<IObserveRoute> routeObservers)
        {
            Rule = callbackRule;
            _assessScopeHelper = assessScopeHelper;
            var ruleName = Rule.Name;
            // Any other rule name leaves the observer null, and Execute then only logs the
            // callback.
            if (ruleName == "RouteCoverage_NetCore_Mvc")
            {
                // Getting specific MVC (Controller) route observer using callback rule name
                _routeObserver = routeObservers.OfType<AspNetMvcCoverageObserver>().SingleOrDefault();
            }
            else if (ruleName == "RouteCoverage_NetCore_RazorPages")
            {
                // Getting specific RazorPage (Pages) route observer using callback rule name
                _routeObserver = routeObservers.OfType<RazorPagesCoverageObserver>().SingleOrDefault();
            }
            else if (ruleName == "RouteCoverage_NetCore_GraphQL")
            {
                // Getting specific GraphQL route observer using callback rule name
                _routeObserver = routeObservers.OfType<GraphQLCoverageObserver>().SingleOrDefault();
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the <see cref="IDataFlowAction"/> logic.
        /// </summary>
        /// <param name="context">A <see cref="DataFlowContext"/>.</param>
        public void Execute(ref DataFlowContext context)
        {
            // Callback scoping always happens regardless if the callback triggers an sink or not. Once scoped all sinks
            // called will apply the callback rule knowledge to consumers (such as route coverage which will attach endpoint
            // information to the route).
            using var scope = _assessScopeHelper.StartScope(ignoresTriggerRules: !Rule.IsScoped);

            // If you need route coverage to scope and set the endpointResult object
            if (_routeObserver != null)
            {
                // Route observation runs inside the scope so that sinks reached during the
                // callback see the route information.
                _routeObserver.ObserveRoute(context);
            }
            else
            {
                // Route observer is null, just process .net core callback action normally
                DataFlowLoggingHelper.LogMethod(context, Rule);
            }
        }
    }
}
