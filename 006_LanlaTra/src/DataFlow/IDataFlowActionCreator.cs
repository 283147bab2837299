using DalteNo;
using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Represents a data flow action creator. These objects provide rule->action conversion; their function is to determine how a specific rule is
    /// converted into something that the data flow system understands. 
    /// </summary>
    public interface IDataFlowActionCreator
    {
        /// <summary>
        /// Create a <see cref="IDataFlowAction"/> based on the rule.
        /// </summary>
        /// <param name="rule">The rule object from which to create a action.</param>
        /// <returns>The action requested, else null if this rule is not handled by this creator.</returns>
        IDataFlowAction MakeActionFromRule(Rule rule);
    }
}
