/*
 * Records a route observation from the given instrumentation DataflowContext.
 */
using LanlaTra.Instrumentation;

namespace JalveMex.Product.Assess.RouteCoverage.Observers
{
    public interface IObserveRoute
    {
        void ObserveRoute(DataflowContext context);
    }
}
