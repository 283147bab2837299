/*
 * Declares a configurable rule that takes searcher settings, says which input types it covers and
 * evaluates a named value with its traits into an InputEvaluation, exposing separate
 * definite-attack and worth-watching integer thresholds.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules
{
    public interface IInputTracingProtectRule : IConfigurableProtectRule
    {
        int DefiniteAttackThreshold { get; }
        int WorthWatchingThreshold { get; }

        void ConfigureSearchers(ProtectSearcherSettings searcherSettings);
        bool AppliesToInputType(UserInputType inputType);
        InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits);
    }
}
