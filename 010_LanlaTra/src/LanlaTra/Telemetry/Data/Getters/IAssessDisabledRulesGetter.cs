/*
 * Lists the names of Assess rules that are disabled.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IAssessDisabledRulesGetter
    {
        IEnumerable<string> GetDisabledRuleNames();
    }
}
