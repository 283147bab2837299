/*
 * Decides whether an untrusted-deserialization trigger rule fires. It first asks type-specific
 * validators about the object the call was made on, then falls back to a wrapped default
 * evaluator. Validators are asked in the order supplied. The first one that accepts the receiver's
 * type and judges the use safe suppresses the trigger; otherwise the default evaluator has the
 * last word.
 */
using System.Collections.Generic;
using System.Linq;

using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Assess.DataFlow.Tracking;

using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization
{
    public class UntrustedDeserializationTriggerEvaluator : ITriggerEvaluator
    {
        private readonly ITriggerEvaluator defaultRuleTriggerEvaluator;
        private readonly IList<IUntrustedDeserializationValidator> validators;

        public UntrustedDeserializationTriggerEvaluator(ITriggerEvaluator defaultRuleTriggerEvaluator, 
            IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            this.defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
            // The sequence is copied into a list once, so each call's loop indexes it instead of
            // enumerating the source again.
            this.validators = validators.ToList();
        }

        public virtual bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            // With no receiver object, no validator is consulted and the default evaluator decides
            // alone.
            if (context.ThisObject != null)
            {
                var contextType = context.ThisObject.GetType();
                for (var i = 0; i < this.validators.Count; ++i)
                {
                    var validator = this.validators[i];
                    if (validator.CanValidate(contextType))
                    {
                        Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' has declared an ability to verify type '{contextType.FullName}', this validator will be used to continue verification.");
                        // A validator that judges the use unsafe does not end the loop, so later
                        // validators that also accept this type can still declare it safe.
                        if (validator.IsSafe(context.ThisObject, ref context, ref tracking))
                        {
                            Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' determined that the use of the triggering signature was done so safely.");
                            // False means the rule is not satisfied, and the default evaluator is
                            // never consulted.
                            return false;
                        }
                        else
                        {
                            Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' detected an unsafe signature usage, triggering will continue.");
                        }
                    }
                }
            }

            // This is reached when no validator accepted the type or none judged the use safe.
            // Validators receive context by ref, so it may already have been changed here.
            return this.defaultRuleTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
        }
    }
}
