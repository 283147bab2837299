/*
 * Decides whether the rule with the given id is excluded, using the request data, its activity
 * record and the protect stack trace.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;

namespace LanlaTra.Product.Protect.Rules
{
    public interface IRuleExclusionManager
    {
        bool IsExcluded(string ruleId, RequestData request, RequestActivity requestActivity, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
