/*
 * Method-enter hook whose Enter leaves the data flow context unchanged.
 */
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.DataFlow;


namespace LanlaTra.Protect.MethodEventHandlers
{
	public class DoNothingEnter : IMethodEnter
	{
		public void Enter(ref DataFlowContext context) { }
	}
}
