using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Product.Shared.Exclusions
{
    /// <summary>
    /// Exclusions are kept separately for Assess and Protect.
    /// </summary>
    public enum ExclusionMode
    {
        Assess = 0,
        Protect = 1,
    }

    /// <summary>
    /// Used to determine which exclusions are applicable for different parts of the sensor, protect, etc.
    /// Usage of "inputType" in this class refers to what we support in user interface, this isn't feature complete.
    /// </summary>
    public interface IExclusionManager
    {
        /// <summary>
        /// This method must be called before any methods of this class are called.
        /// It's safe to call other methods from within this method, however.
        /// </summary>
		/// <param name="exclusions">Teamserver exclusions model from featureconfig.</param>
        void Initialize(AppExclusionSettings exclusions);

        /// <summary>
        /// The Has methods let callers skip per-input checks when no exclusion of that kind exists.
        /// </summary>
        bool HasQuerystringExclusions(ExclusionMode mode);
        bool HasCookieExclusions(ExclusionMode mode);
        bool HasParameterExclusions(ExclusionMode mode);
        bool HasHeaderExclusions(ExclusionMode mode);
        bool HasBodyExclusions(ExclusionMode mode);
        bool HasUrlExclusionsForAllRules(ExclusionMode mode);
        bool HasCodeExclusions(ExclusionMode mode);

        /// <summary>
        /// Each Is method returns the name of the matching exclusion through exclusionName.
        /// </summary>
        bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri, out string exclusionName);

        bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName);
        bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName);

        /// <summary>
        /// Check if the given inputName is an exclusion.
        /// </summary>
        bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName, out string exclusionName);
        /// <summary>
        /// The stack can be given as protect trace elements or as plain frame strings.
        /// </summary>
        bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, out string exclusionName);
        bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack, out string exclusionName);
        /// <summary>
        /// Check if the given queue is an exclusion.
        /// </summary>
        bool IsQueueExclusion(ExclusionMode mode, string ruleId, string queueName, out string exclusionName);
    }
}
