/*
 * Builds one untrusted-deserialization trigger evaluator when the factory is constructed and
 * returns that same instance for every trigger rule. The evaluator wraps the default trigger
 * evaluator together with the six serializer-specific validators. Those validators arrive through
 * the constructor, so their own setup, such as reflection lookups and caches, is done before this
 * factory exists.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    public class UntrustedDeserializationEvaluatorFactory : IUntrustedDeserializationEvaluatorFactory
    {
        private readonly UntrustedDeserializationTriggerEvaluator _triggerEvaluator;

        public UntrustedDeserializationEvaluatorFactory(DefaultTriggerEvaluator triggerEvaluator,
            FormatterValidator formatterValidator, JsonNetSerializerValidator jsonNetSerializerValidator,
            ObjectStateFormatterValidator objectStateFormatter, LosFormatterValidator losFormatterValidator,
            DataContractSerializerValidator dataContractSerializerValidator,
            JavaScriptSerializerValidator javaScriptSerializerValidator)
        {
            // The list fixes the order in which the validators are handed to the evaluator.
            // Because the evaluator is built once, every rule shares state such as the
            // JavaScriptSerializer type cache.
            _triggerEvaluator = new UntrustedDeserializationTriggerEvaluator(triggerEvaluator, new List<IUntrustedDeserializationValidator>
            {
                formatterValidator,
                jsonNetSerializerValidator,
                objectStateFormatter,
                losFormatterValidator,
                dataContractSerializerValidator,
                javaScriptSerializerValidator
            });
        }

        /// <summary>
        /// The rule is ignored, so whatever rule is passed gets the evaluator built in the
        /// constructor.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            return _triggerEvaluator;
        }
    }
}
