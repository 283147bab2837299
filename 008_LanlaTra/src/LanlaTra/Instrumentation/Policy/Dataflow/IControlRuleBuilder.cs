using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// Turns a policy entry into a control rule.
    /// </summary>
    public interface IControlRuleBuilder
    {
        /// <summary>
        /// Creates a control rule for the signature from the entry.
        /// </summary>
        /// <param name="controlEntry">The entry for the control to create.</param>
        ControlRule CreateControlRuleFromEntry(ControlRuleEntry controlEntry);
    }
}
