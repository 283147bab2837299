using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    /// <summary>
    /// An action that does nothing, for returning an action not defined in a rule definition's action map
    /// </summary>
    public class DoNothingAction: IDataFlowAction {
        public void Execute(ref DataFlowContext context) {
        }
    }
}
