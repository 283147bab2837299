/*
 * Contract for a component that observes a route from a data-flow context.
 */
using LanlaTra.Sensors.DataFlow;

namespace JalveMex.RouteCoverage
{
	public interface IObserveRoute
	{
		void ObserveRoute(DataFlowContext context);
	}
}
