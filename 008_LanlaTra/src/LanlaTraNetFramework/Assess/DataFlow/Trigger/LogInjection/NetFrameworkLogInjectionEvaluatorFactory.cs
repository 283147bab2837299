/*
 * Supplies the log-injection evaluator by returning the one DefaultTriggerEvaluator injected at
 * construction. Every caller therefore shares that single instance.
 */
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.LogInjection;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.LogInjection
{
    /// <summary>
    /// Return an instance of DefaultTriggerEvaluator
    /// </summary>
    public class NetFrameworkLogInjectionEvaluatorFactory : ILogInjectionEvaluatorFactory
    {
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;

        public NetFrameworkLogInjectionEvaluatorFactory(DefaultTriggerEvaluator defaultTriggerEvaluator)
        {
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        /// <summary>
        /// The argument is discarded. Any value, including null, yields the same evaluator.
        /// </summary>
        public ITriggerEvaluator Create(string _)
        {
            return _defaultTriggerEvaluator;
        }
    }
}
