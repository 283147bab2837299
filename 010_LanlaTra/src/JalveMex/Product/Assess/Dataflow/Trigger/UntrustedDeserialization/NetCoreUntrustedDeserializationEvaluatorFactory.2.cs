/*
 * Supplies the same untrusted-deserialization evaluator for every rule. The evaluator is built
 * once and combines the default evaluator with a validator list.
 */
using System.Collections.Generic;
using LanlaTra;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.Reporting;
using NLog;
using ITriggerRule = LanlaTra.Instrumentation.Policy.DataFlow.TriggerRule;

namespace JalveMex.Product.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    public class NetCoreUntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _untrustedDeserializationTriggerEvaluator;

        public NetCoreUntrustedDeserializationEvaluatorFactory(
            DefaultTriggerEvaluator defaultTriggerEvaluator,
            JsonNetSerializerValidator jsonNetSerializerValidator)
        {
            // The evaluator is built once here, and the list holds only the Json.NET serializer
            // validator. Supporting another serializer means adding its validator to this list.
            _untrustedDeserializationTriggerEvaluator = new UntrustedDeserializationTriggerEvaluator(
                defaultTriggerEvaluator,
                new List<IUntrustedDeserializationValidator>
                {
                    jsonNetSerializerValidator
                });
        }

        public ITriggerEvaluator Create(ITriggerRule rule)
        {
            // The rule argument is ignored, and every call returns the single evaluator built in
            // the constructor.
            return _untrustedDeserializationTriggerEvaluator;
        }
    }
}
