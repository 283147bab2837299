/*
 * Wraps another evaluator factory and routes unvalidated-redirect rules to the Location-header
 * evaluator. Every other rule is passed through to the wrapped factory unchanged.
 */
using System;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using JalveMex.Reflection;
using NLog;

namespace JalveMex.Product.Assess.DataFlow.Trigger.UnvalidatedRedirect
{
    public class UnvalidatedRedirectTriggerEvaluatorFactoryDecorator : ITriggerEvaluatorFactory
    {
        private readonly ITriggerEvaluatorFactory _evaluatorFactory;
        /// <summary>
        /// This delegate is invoked on each matching Create call. Whether that returns a new or
        /// shared evaluator depends on what the delegate was given.
        /// </summary>
        private readonly Func<LocationHeaderDictionaryTriggerEvaluator> _locationHeaderDictionaryTriggerEvaluator;

        public UnvalidatedRedirectTriggerEvaluatorFactoryDecorator(ITriggerEvaluatorFactory evaluatorFactory,
            Func<LocationHeaderDictionaryTriggerEvaluator> locationHeaderDictionaryTriggerEvaluator)
        {
            _evaluatorFactory = evaluatorFactory;
            _locationHeaderDictionaryTriggerEvaluator = locationHeaderDictionaryTriggerEvaluator;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // The exact, case-sensitive rule name selects the header evaluator regardless of the
            // rule's method signature.
            if (rule.Name == "unvalidated-redirect")
            {
                return _locationHeaderDictionaryTriggerEvaluator();
            }
            
            // All other rules go to the wrapped factory as they are.
            return _evaluatorFactory.Create(rule);
        }
    }
}
