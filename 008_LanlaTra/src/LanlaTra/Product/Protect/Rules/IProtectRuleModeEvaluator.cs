using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// Resolves the effective protection mode for the global setting or for a single rule.
    /// </summary>
    public interface IProtectRuleModeEvaluator
    {
        /// <param name="ruleMode">The global protect mode</param>
        /// <param name="ruleId">Will be null for the global mode</param>
        ProtectionMode GetMode(string ruleMode, string ruleId);
    }
}
