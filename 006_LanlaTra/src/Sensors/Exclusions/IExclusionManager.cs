/*
 * Contract for exclusion handling. Initialize takes the app's exclusion settings, the Has members
 * report per mode whether any exclusion of a kind exists, and the Is members test a rule id
 * against a URL, an input or a call stack.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions
{
    public interface IExclusionManager
    {
        void Initialize(AppExclusionSettings exclusions);

        /// <summary>
        /// The Has members take only a mode, so their answers cover a whole mode, not a single rule
        /// or URL.
        /// </summary>
        bool HasQuerystringExclusions(ExclusionMode mode);

        bool HasCookieExclusions(ExclusionMode mode);

        bool HasParameterExclusions(ExclusionMode mode);

        bool HasHeaderExclusions(ExclusionMode mode);

        bool HasBodyExclusions(ExclusionMode mode);

        bool HasUrlExclusionsForAllRules(ExclusionMode mode);

        bool HasCodeExclusions(ExclusionMode mode);

        bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri);

        bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri);

        bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri);

        /// <summary>
        /// Besides the rule id and URI, input checks also take the input kind and input name.
        /// </summary>
        bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName);

        /// <summary>
        /// Two overloads accept the stack either as protection sample elements or as plain strings.
        /// </summary>
        bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack);

        bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack);
    }
}
