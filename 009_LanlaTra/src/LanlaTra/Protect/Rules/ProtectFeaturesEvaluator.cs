using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// The IProtectFeaturesEvaluator determines if a Custom Rule recipe is supported by this Agent that this application is running on.
    /// If the application is running on an agent that is too old, the recipe is not supported and in that case the user needs to be
    /// notified when inspecting their application in the Telrario UI.
    ///
    /// This implementation contains all the recipes which are supported by version 1.3.5 of the Protect CS3 agent, which is the agent that 
    /// was released prior to including Applications with Custom Protection Rules in this version of the Agent.
    /// </summary>
    public class ProtectFeaturesEvaluator :  IProtectFeaturesEvaluator
    {
        /// <summary>
        /// The array itself is returned to callers, so any element they change is seen by all later
        /// callers.
        /// </summary>
        private static readonly string[] ImplementedFeatures =
        {
            "sqli-worth-watching-v2"
        };

        public string[] GetImplementedFeatures()
        {
            return ImplementedFeatures;
        }
    }
}
