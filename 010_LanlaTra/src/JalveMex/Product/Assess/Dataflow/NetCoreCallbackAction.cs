/*
 * Wires one callback rule to its handler. The constructor picks at most one route coverage
 * observer by the rule's name. Each Execute call opens an assess scope and then reports the route
 * to that observer, or logs the method call when no observer was picked.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess;
using JalveMex.Product.Assess.RouteCoverage.Observers;

namespace JalveMex.Product.Assess.Dataflow
{
    public class NetCoreCallbackAction : IDataflowAction
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IObserveRoute _routeObserver;
        private CallbackMethodRule Rule { get; }

        public NetCoreCallbackAction(CallbackMethodRule callbackRule, IAssessScopeHelper assessScopeHelper, IList<IObserveRoute> routeObservers)
        {
            Rule = callbackRule;
            _assessScopeHelper = assessScopeHelper;

            // Other rule names leave the observer null, so Execute only logs. SingleOrDefault
            // gives null when the list has no observer of that type, and it throws when the list
            // has more than one.
            if (Rule.Name == "RouteCoverage_NetCore_Mvc")
                _routeObserver = routeObservers.OfType<AspNetMvcCoverageObserver>().SingleOrDefault();
            else if (Rule.Name == "RouteCoverage_NetCore_RazorPages")
                _routeObserver = routeObservers.OfType<RazorPagesCoverageObserver>().SingleOrDefault();
            else if (Rule.Name == "RouteCoverage_NetCore_GraphQL")
                _routeObserver = routeObservers.OfType<GraphQLCoverageObserver>().SingleOrDefault();
        }

        public void Execute(ref DataflowContext context)
        {
            // The using block disposes the scope even if ObserveRoute or the logging throws. The
            // flag passed in is the inverse of the rule's IsScoped.
            using (_assessScopeHelper.StartScope(!Rule.IsScoped))
            {
                if (_routeObserver != null)
                    _routeObserver.ObserveRoute(context);
                else
                    DataflowLoggingHelper.LogMethod(context, Rule);
            }
        }
    }
}
