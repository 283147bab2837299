namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    using System;

    /// <summary>
    /// Builds control rules from XML entries and throws when a field is invalid.
    /// </summary>
    public interface IControlRuleBuilder
    {
        /// <summary>
        /// This is accessible to all agent code that parses an xml file.
        ///
        /// Given a control rule entry create a control rule.
        /// </summary>
        /// <param name="controlEntry">xml control rule entry</param>
        /// <returns>control rule</returns>
        /// <exception cref="Exception">using invalid entry fields</exception>
        ControlRule CreateControlRuleFromEntry(ControlRuleEntry controlEntry);
    }
}
