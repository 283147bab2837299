/*
 * Handles a .NET Core callback rule by either passing the data flow context to a route coverage
 * observer or logging the method call. The constructor picks at most one observer from the
 * injected list by the rule's name. Execute then does its work inside an assess scope.
 */
namespace JalveMex.Product.Assess.DataFlow
{
    using System.Collections.Generic;
    using System.Linq;
    using Sensors.Instrumentation;
    using Sensors.Instrumentation.Policy;
    using Sensors.Product.Assess;
    using Assess.RouteCoverage.Observers;

    /// <summary>
    /// Data Flow action for net core 
    /// </summary>
    public class NetCoreCallbackAction : IDataFlowAction
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IObserveRoute _routeObserver;
        private CallbackMethodRule Rule { get; }

        public NetCoreCallbackAction(
            CallbackMethodRule callbackRule,
            IAssessScopeHelper assessScopeHelper,
            IList<IObserveRoute> routeObservers)
        {
            _assessScopeHelper = assessScopeHelper;
            Rule = callbackRule;
            var ruleName = Rule.Name;
            // Only these three rule names bind an observer; any other name leaves _routeObserver
            // null, so Execute falls back to logging. SingleOrDefault yields null when the list
            // holds no observer of that type, and throws if it holds more than one.
            if (ruleName == "RouteCoverage_NetCore_Mvc")
            {
                _routeObserver = routeObservers.OfType<AspNetMvcCoverageObserver>().SingleOrDefault();
                return;
            }

            if (ruleName == "RouteCoverage_NetCore_RazorPages")
            {
                _routeObserver = routeObservers.OfType<RazorPagesCoverageObserver>().SingleOrDefault();
                return;
            }

            if (ruleName == "RouteCoverage_NetCore_GraphQL")
            {
                _routeObserver = routeObservers.OfType<GraphQLCoverageObserver>().SingleOrDefault();
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            // The scope is started with the inverse of the rule's IsScoped flag. It is disposed
            // when the using block ends, on both the observer return and the logging path.
            using (var scopeHelper = _assessScopeHelper.StartScope(!Rule.IsScoped))
            {
                if (_routeObserver != null)
                {
                    _routeObserver.ObserveRoute(context);
                    return;
                }

                DataFlowLoggingHelper.LogMethod(context, Rule);
            }
        }
    }
}
