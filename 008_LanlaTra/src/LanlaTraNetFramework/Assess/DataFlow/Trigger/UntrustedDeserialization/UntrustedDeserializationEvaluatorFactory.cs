/*
 * Hands out one untrusted-deserialization trigger evaluator, built once in the constructor from
 * the default evaluator and the injected validators. Create ignores its rule argument, so every
 * trigger rule receives that same instance and any state it holds is shared across rules.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    public class UntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _untrustedDeserializationTriggerEvaluator;

        public UntrustedDeserializationEvaluatorFactory(
            DefaultTriggerEvaluator triggerEvaluator, 
            IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            _untrustedDeserializationTriggerEvaluator =
                new UntrustedDeserializationTriggerEvaluator(triggerEvaluator, validators);
        }

        /// <summary>
        /// The rule is not inspected; every call returns the instance created in the constructor.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            return _untrustedDeserializationTriggerEvaluator;
        }
    }

}
