using System;
using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Represents the mapping between a rule and an action.
    /// </summary>
    public class RuleActionPair
    {
        /// <summary>
        /// The rule being mapped in this pair.
        /// </summary>
        public Rule Rule { get; set; }

        /// <summary>
        /// What action the rule defines.
        /// </summary>
        public IDataFlowAction Action { get; set; }
    }
}
