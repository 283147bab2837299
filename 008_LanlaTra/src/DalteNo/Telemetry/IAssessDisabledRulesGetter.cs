using System.Collections.Generic;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Interface for getting which Assess Rules have been disabled by the user.
    /// </summary>
    /// <remarks>
    /// Implementing this interface allows us to report the names of currently disabled rules for users
    /// over 4.7 which can only receive new Assess Rules via NuGet package updates.
    /// </remarks>
    public interface IAssessDisabledRulesGetter
    {
        /// <summary>
        /// Returns a list of rule names or empty list.
        /// </summary>
        IEnumerable<string> GetDisabledRuleNames();
    }
}
