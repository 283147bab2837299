/*
 * Decides whether an untrusted-deserialization trigger fires. When the call's target object
 * exists, each validator is asked in turn whether it handles that object's runtime type, and the
 * first one that does and judges the use safe stops the trigger by returning false. In every other
 * case the decision goes to the wrapped default evaluator: a null target, no validators, no
 * validator claiming the type, or every claiming validator reporting unsafe.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization
{
    public class UntrustedDeserializationTriggerEvaluator : ITriggerEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UntrustedDeserializationTriggerEvaluator));
        private readonly ITriggerEvaluator _defaultRuleTriggerEvaluator;
        private readonly IList<IUntrustedDeserializationValidator> _validators;

        public UntrustedDeserializationTriggerEvaluator(
            ITriggerEvaluator defaultRuleTriggerEvaluator,
            IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
            // The sequence is copied into a list once, so each call can loop over it by index
            // without enumerating the source again.
            _validators = validators.ToList();
        }

        public virtual bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            var thisObj = context.ThisObject;
            if (thisObj != null)
            {
                var type = context.ThisObject.GetType();

                if (_validators.Count > 0 )
                    for (var index = 0; index < _validators.Count; index++)
                    {
                        var validator = _validators[index];

                        // A validator that claims the type but reports unsafe does not end the
                        // loop. For example, with A (claims, unsafe) then B (claims, safe), the
                        // result is false.
                        if (validator.CanValidate(type))
                        {
                            Logger.Debug(() =>
                                "Validator '" + validator.GetType().Name + "' has declared an ability to verify type '" + type.FullName + "', this validator will be used to continue verification.");

                            // Context and tracking are passed by ref, so changes a validator makes
                            // are what the default evaluator sees at the end.
                            if (validator.IsSafe(context.ThisObject, ref context, ref tracking))
                            {
                                Logger.Debug(() =>
                                    "Validator '" + validator.GetType().Name +
                                    "' determined that the use of the triggering signature was done so safely.");

                                return false;
                            }

                            Logger.Debug(() =>
                                "Validator '" + validator.GetType().Name +
                                "' detected an unsafe signature usage, triggering will continue.");
                        }
                    }
            }

            return _defaultRuleTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
        }
    }
}
