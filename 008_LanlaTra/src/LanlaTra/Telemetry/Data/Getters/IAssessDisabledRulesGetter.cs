/*
 * Yields the names of the disabled assess rules.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IAssessDisabledRulesGetter
    {
        IEnumerable<string> GetDisabledRuleNames();
    }
}
