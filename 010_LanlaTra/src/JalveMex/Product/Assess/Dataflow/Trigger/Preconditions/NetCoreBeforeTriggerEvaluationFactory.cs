/*
 * Chooses the check run before a trigger is evaluated. The weak-randomness rule, matched by name,
 * gets its .NET Core check, and an unscoped rule on TextWriter.Write(char[]) gets the
 * cancel-in-scope check. Every other rule goes to the general factory.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;

namespace JalveMex.Product.Assess.Dataflow.Trigger.Preconditions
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
            // The name test runs first, so a weak-randomness rule never reaches the signature test
            // below.
            if (rule.Name == "crypto-weak-randomness")
            {
                return _ignoreSafeWeakRandomnessFindingsNetCore;
            }

            // A scoped rule on this same signature skips this branch and is handled by the general
            // factory.
            if (!rule.IsScoped && rule.MethodSignature == "void System.IO.TextWriter.Write(System.Char[])")
            {
                return _cancelTriggerOnInScope;
            }
            
            return _beforeTriggerEvaluationFactory.Create(rule);
        }
    }
}
