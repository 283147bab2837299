/*
 * Supplies one untrusted-deserialization evaluator for every rule. It is built once in the
 * constructor around the default evaluator and a single Json.NET serializer validator. The rule
 * argument is never read.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;

namespace JalveMex.Product.Assess.Dataflow.Trigger.UntrustedDeserialization
{
    public class NetCoreUntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _untrustedDeserializationTriggerEvaluator;

        public NetCoreUntrustedDeserializationEvaluatorFactory(
            DefaultTriggerEvaluator defaultTriggerEvaluator,
            JsonNetSerializerValidator jsonNetSerializerValidator)
        {
           _untrustedDeserializationTriggerEvaluator = new UntrustedDeserializationTriggerEvaluator(
               defaultTriggerEvaluator,
               new List<IUntrustedDeserializationValidator>
               {
                   jsonNetSerializerValidator
               });
        }
        
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // The same instance is returned on each call, so any state it holds is shared across
            // all rules.
            return _untrustedDeserializationTriggerEvaluator;
        }
    }
}
