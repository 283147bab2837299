using LanlaTra.ActionMap;
using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic that can be done after executing a source action. 
    /// Ex, a source action adds the tainted data to a hashset. The AfterSourceAction
    /// could log a count of tainted data.
    /// </summary>
    public interface IAfterSourceAction
    {
        /// <summary>
        /// Execute this action after the given source rule completes.
        /// </summary>
        /// <param name="rule">The SourceRule.</param>
        /// <param name="context">The DataFlowContext</param>
        void SourceActionCompleted(SourceRule rule, ref DataFlowContext context);
    }
}
