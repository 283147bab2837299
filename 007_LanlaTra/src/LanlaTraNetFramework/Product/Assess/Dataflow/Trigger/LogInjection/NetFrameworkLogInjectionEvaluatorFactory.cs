/*
 * Implements the log-injection evaluator factory by handing back the single
 * DefaultTriggerEvaluator given to the constructor, so every caller shares one evaluator instance.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.LogInjection
{
    public class NetFrameworkLogInjectionEvaluatorFactory : ILogInjectionEvaluatorFactory
    {
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;

        public NetFrameworkLogInjectionEvaluatorFactory(DefaultTriggerEvaluator defaultTriggerEvaluator)
        {
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        /// <summary>
        /// The signature is not read, and no per-signature evaluator is built.
        /// </summary>
        public ITriggerEvaluator Create(string signature)
        {
            return _defaultTriggerEvaluator;
        }
    }
}
