/*
 * Hands out one shared DefaultTriggerEvaluator for log-injection triggers.
 */
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.LogInjection;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.LogInjection
{
    public class NetFrameworkLogInjectionEvaluatorFactory : ILogInjectionEvaluatorFactory
    {
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;

        public NetFrameworkLogInjectionEvaluatorFactory(DefaultTriggerEvaluator defaultTriggerEvaluator)
        {
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        /// <summary>
        /// The arguments string is ignored. Every call returns the same injected instance.
        /// </summary>
        public ITriggerEvaluator Create(string arguments)
        {
            return _defaultTriggerEvaluator;
        }
    }
}
