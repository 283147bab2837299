/*
 * Contract that turns a policy Rule into an executable data flow action.
 */
using DalteNo.Policy;
using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    public interface IDataFlowActionCreator
    {
        /// <summary>
        /// RuleActionMap treats a null result as "no action" and keeps the rule's current action.
        /// </summary>
        IDataFlowAction MakeActionFromRule(Rule rule);
    }
}
