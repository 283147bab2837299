/*
 * Chooses the check that runs before a trigger rule is evaluated. Two rules are special-cased with
 * injected shared instances, and every other rule is delegated to the general factory.
 */
using JalveMex.Reflection;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Product.Assess.Scope;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using NLog;

namespace JalveMex.Product.Assess.DataFlow.Trigger.Preconditions
{
    /// <summary>
    /// Creator of BeforeTriggerEvaluation instances for NetCore
    /// </summary>
    public class NetCoreBeforeTriggerEvaluationFactory: IBeforeTriggerEvaluationFactory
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
            // The rule name is tested first, so the weak-randomness rule gets its NetCore-specific
            // check regardless of its method signature or scoping.
            if (rule.Name == "crypto-weak-randomness")
            {
                return _ignoreSafeWeakRandomnessFindingsNetCore;
            }
            else if (!rule.IsScoped && rule.MethodSignature == "void System.IO.TextWriter.Write(System.Char[])")
            {
                // Only an unscoped rule on TextWriter.Write(char[]) reaches this branch. A scoped
                // rule with the same signature falls through to the general factory.
                return _cancelTriggerOnInScope;
            }
            
            // Anything not matched above, including scoped TextWriter.Write(char[]) rules, gets
            // whatever the general factory creates.
            return _beforeTriggerEvaluationFactory.Create(rule);
        }
    }
}
