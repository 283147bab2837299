/*
 * Builds one UntrustedDeserializationTriggerEvaluator at construction from the default trigger
 * evaluator and the injected validators. Create returns that same instance for every rule and
 * never looks at the rule.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using System.Collections.Generic;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization
{
    /// <summary>This factory provides for the Deserialization (AKA Untrusted deserialization) detection.</summary>
    public class UntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _untrustedDeserializationTriggerEvaluator;

        public UntrustedDeserializationEvaluatorFactory(DefaultTriggerEvaluator triggerEvaluator,
                                                        IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            // The evaluator is built once here, so the validators enumerable is passed over a
            // single time and one evaluator serves all rules.
            _untrustedDeserializationTriggerEvaluator = new UntrustedDeserializationTriggerEvaluator(triggerEvaluator, validators);
        }

        public ITriggerEvaluator Create(TriggerRule rule) => _untrustedDeserializationTriggerEvaluator;
    }
}
