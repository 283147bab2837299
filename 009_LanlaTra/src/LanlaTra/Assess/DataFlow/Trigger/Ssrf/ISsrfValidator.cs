namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;
    using LanlaTra.Sensors.Model;

    /// <summary>
    /// This interface is used to validate when and if SSRF should be triggered.
    /// </summary>
    public interface ISsrfValidator
    {
        /// <summary>
        /// Determines if this validator is correct for the given data.
        /// </summary>
        /// <param name="rule">Contains the assess trigger rule data</param>
        /// <param name="context">Contains the context used in triggering a rule</param>
        /// <param name="assessContext">Contains the assess context data</param>
        /// <returns>Returns true if the validator can be used.</returns>
        bool CanValidate(TriggerRule rule, DataflowContext context, IAssessContext assessContext);

        /// <summary>
        /// Determines if the given triggerRule inside of the given assess context is safe or not
        /// </summary>
        /// <param name="rule">represents the given assess data</param>
        /// <param name="context">Contains the context used in triggering a rule</param>
        /// <param name="assessContext">contains the assess context data</param>
        /// <returns>true if the check is safe; else false if the datais malicious</returns>
        bool IsSafe(TriggerRule rule, DataflowContext context, IAssessContext assessContext);
    }
}
