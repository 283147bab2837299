/*
 * Wraps another data-flow action behind an Execute that does nothing, while OriginalAction still
 * exposes the wrapped action.
 */
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
	public class DisableRuleAction : IDataFlowAction
	{
		private readonly IDataFlowAction originalAction;

		public IDataFlowAction OriginalAction
		{
			get { return originalAction; }
		}

		public DisableRuleAction(IDataFlowAction originalAction)
		{
			this.originalAction = originalAction;
		}

		public void Execute(ref DataFlowContext context) { }
	}
}
