/*
 * Supplies the trigger evaluator for untrusted deserialization rules, wrapping the default trigger
 * evaluator and the injected validators into one evaluator built at construction.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    /// <summary>
    /// Untrusted Deserialization detection purpose is manifold:
    /// 1) Detect vulnerabilities
    /// 2) Detect usages of reflection (which includes binary serializers), and claim Code Security required
    /// </summary>
    public class UntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _untrustedDeserializationTriggerEvaluator;

        public UntrustedDeserializationEvaluatorFactory(
            DefaultTriggerEvaluator triggerEvaluator,
            IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            // The evaluator is built once here from the validators as given, not once per rule.
            _untrustedDeserializationTriggerEvaluator = new UntrustedDeserializationTriggerEvaluator(triggerEvaluator, validators);
        }

        /// <summary>
        /// The rule is ignored: every rule gets the same shared evaluator instance, so any state it
        /// holds is shared by all rules using this factory.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            return _untrustedDeserializationTriggerEvaluator;
        }
    }
}
