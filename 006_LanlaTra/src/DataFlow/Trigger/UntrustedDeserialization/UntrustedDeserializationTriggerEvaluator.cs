/*
 * Decides whether an untrusted-deserialization trigger fires by letting type-specific validators
 * clear a call before deferring to a wrapped default evaluator. Validators are tried in the order
 * they were supplied. The first one that can handle the runtime type of the call's this object and
 * reports it safe suppresses the trigger outright. A validator that reports unsafe does not end
 * the loop, so later validators may still clear the call; if none does, the default evaluator
 * decides.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators;
using DalteNo.Utilities;
using LanlaTra.DataFlow;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization
{
    /// <summary>
    /// An <see cref="ITriggerEvaluator"/> that processes implementations of <see cref="IUntrustedDeserializationValidator"/> in an attempt to
    /// prevent firing when we can say for sure a given method being used is completely safe.
    /// </summary>
    public class UntrustedDeserializationTriggerEvaluator : LanlaTra.DataFlow.ITriggerEvaluator
    {
        private readonly LanlaTra.DataFlow.ITriggerEvaluator _defaultRuleTriggerEvaluator;
        private readonly IList<IUntrustedDeserializationValidator> _validators;

        public UntrustedDeserializationTriggerEvaluator(LanlaTra.DataFlow.ITriggerEvaluator defaultRuleTriggerEvaluator, IEnumerable<IUntrustedDeserializationValidator> validators)
        {
            _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
            // The validators are copied into a list once, so the per-call loop can index them
            // without enumerating the source again.
            _validators = validators.ToList();
        }

        public virtual bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking)
        {
            // With no this object, no validator runs and the default evaluator alone decides.
            if (context.ThisObject != null)
            {
                // The runtime type of the object is used, not the declared type, so a validator
                // can match a derived class.
                var triggerType = context.ThisObject.GetType();
                for (var i = 0; i < _validators.Count; i++)
                {
                    var validator = _validators[i];
                    if (validator.CanValidate(triggerType))
                    {
                        Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' has declared an ability to " +
                                                 $"verify type '{triggerType.FullName}', this validator will be used to continue verification.");

                        if (validator.IsSafe(context.ThisObject, ref context, ref tracking))
                        {
                            Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' determined that the use of the triggering signature was done so safely.");
                            // Returning false means the trigger is not satisfied, and the default
                            // evaluator is not consulted for this call.
                            return false;
                        }

                        Logging.LogDebug(() => $"Validator '{validator.GetType().Name}' detected an unsafe signature usage, triggering will continue.");
                    }
                }
            }

            return _defaultRuleTriggerEvaluator.IsTriggerSatisfied(ref context, ref tracking);
        }
    }
}
