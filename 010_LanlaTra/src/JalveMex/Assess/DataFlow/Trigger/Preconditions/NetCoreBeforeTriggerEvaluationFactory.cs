/*
 * Picks the check that runs before a trigger rule is evaluated on .NET Core. The weak randomness
 * rule, matched by name, is tested first. Next, an unscoped rule on TextWriter.Write(char[]) gets
 * the in-scope cancel check. Every other rule is handed to the general
 * BeforeTriggerEvaluationFactory.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;

namespace JalveMex.Assess.DataFlow.Trigger.Preconditions
{
    public class NetCoreBeforeTriggerEvaluationFactory : IBeforeTriggerEvaluationFactory
    {
        private readonly IgnoreSafeWeakRandomnessFindings_NetCore _ignoreSafeWeakRandomnessFindingsNetCore;
        private readonly CancelTriggerOnInScope _cancelTriggerOnInScope;
        private readonly BeforeTriggerEvaluationFactory _beforeTriggerEvaluationFactory;

        public NetCoreBeforeTriggerEvaluationFactory(
            IgnoreSafeWeakRandomnessFindings_NetCore ignoreSafeWeakRandomnessFindingsNetCore, 
            CancelTriggerOnInScope cancelTriggerOnInScope, 
            BeforeTriggerEvaluationFactory beforeTriggerEvaluationFactory)
        {
            _ignoreSafeWeakRandomnessFindingsNetCore = ignoreSafeWeakRandomnessFindingsNetCore;
            _cancelTriggerOnInScope = cancelTriggerOnInScope;
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
        }

        public IBeforeTriggerEvaluation Create(TriggerRule rule)
        {
            // The same injected instances are returned for every matching rule, so they are shared
            // across rules.
            if (rule.Name == "crypto-weak-randomness")
                return _ignoreSafeWeakRandomnessFindingsNetCore;
            // A scoped rule on this signature does not match here and falls through to the general
            // factory.
            if (rule.IsScoped == false && rule.MethodSignature == "void System.IO.TextWriter.Write(System.Char[])")
                return _cancelTriggerOnInScope;
            return _beforeTriggerEvaluationFactory.Create(rule);
        }
    }
}
