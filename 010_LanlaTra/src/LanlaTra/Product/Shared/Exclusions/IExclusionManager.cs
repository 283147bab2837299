/*
 * Answers whether configured exclusions apply, separately for Assess and Protect. After Initialize
 * with the app's exclusion settings, the Has methods report whether exclusions of a kind exist.
 * The Is methods test a rule id against a URL, query string, body, named input, stack or queue
 * name, and return an exclusion name through an out parameter.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Shared.Exclusions
{
    /// <summary>
    /// Selects which product's exclusion set a query is checked against.
    /// </summary>
    public enum ExclusionMode { Assess, Protect };

    public interface IExclusionManager
    {
        void Initialize(AppExclusionSettings exclusions);
        bool HasQuerystringExclusions(ExclusionMode mode);
        bool HasCookieExclusions(ExclusionMode mode);
        bool HasParameterExclusions(ExclusionMode mode);
        bool HasHeaderExclusions(ExclusionMode mode);
        bool HasBodyExclusions(ExclusionMode mode);
        bool HasUrlExclusionsForAllRules(ExclusionMode mode);
        bool HasCodeExclusions(ExclusionMode mode);
        bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri, out string exclusionName);
        bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName);
        bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName);
        bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType,
            string inputName, out string exclusionName);
        /// <summary>
        /// Two overloads take the stack either as Protect sample elements or as plain strings.
        /// </summary>
        bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
            out string exclusionName);
        bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack,
            out string exclusionName);
        bool IsQueueExclusion(ExclusionMode mode, string ruleId, string queueName, out string exclusionName);
    }
}
