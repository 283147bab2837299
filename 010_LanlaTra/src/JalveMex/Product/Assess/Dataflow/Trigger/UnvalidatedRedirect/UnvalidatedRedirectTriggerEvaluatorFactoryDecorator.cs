/*
 * Wraps another evaluator factory so that only the unvalidated-redirect rule gets the
 * Location-header evaluator, and every other rule is passed to the wrapped factory unchanged.
 */
using System;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger;

namespace JalveMex.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect
{
    public class UnvalidatedRedirectTriggerEvaluatorFactoryDecorator : ITriggerEvaluatorFactory
    {
        private readonly ITriggerEvaluatorFactory _evaluatorFactory;
        private readonly Func<LocationHeaderDictionaryTriggerEvaluator> _locationHeaderDictionaryTriggerEvaluator;

        public UnvalidatedRedirectTriggerEvaluatorFactoryDecorator(
            ITriggerEvaluatorFactory evaluatorFactory,
            Func<LocationHeaderDictionaryTriggerEvaluator> locationHeaderDictionaryTriggerEvaluator)
        {
            _evaluatorFactory = evaluatorFactory;
            _locationHeaderDictionaryTriggerEvaluator = locationHeaderDictionaryTriggerEvaluator;
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // The rule name compare is exact and case-sensitive.
            if (rule.Name != "unvalidated-redirect")
            {
                return _evaluatorFactory.Create(rule);
            }

            // The delegate is invoked on each call, so whether a new or shared evaluator comes
            // back depends on how the delegate was set up.
            return _locationHeaderDictionaryTriggerEvaluator();
        }
    }
}
