using System.Collections.Generic;

namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// An object that gets all the rules that are disabled in the Telrario Agent.
    /// </summary>
    public interface IAssessDisabledRulesGetter
    {
        /// <summary>
        /// Gets all the disabled rules.
        /// </summary>
        IEnumerable<string> GetDisabledRuleNames();
    }
}
