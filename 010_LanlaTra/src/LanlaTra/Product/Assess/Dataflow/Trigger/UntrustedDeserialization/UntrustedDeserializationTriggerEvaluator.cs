/*
 * Decides whether an untrusted-deserialization trigger rule fires by first letting type-specific
 * validators vouch for the object the call was made on, and otherwise deferring to a default
 * evaluator. Validators are consulted in the order given to the constructor, and the first one
 * that accepts the type and judges the use safe stops the trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using NLog;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization
{
   public class UntrustedDeserializationTriggerEvaluator : ITriggerEvaluator
   {
      private static readonly ILogger Logger = NLogManager.CreateLogger("UntrustedDeserializationTriggerEvaluator");

      private readonly ITriggerEvaluator _defaultRuleTriggerEvaluator;

      private readonly IList<IUntrustedDeserializationValidator> _validators;

      public UntrustedDeserializationTriggerEvaluator(ITriggerEvaluator defaultRuleTriggerEvaluator,
         IEnumerable<IUntrustedDeserializationValidator> validators)
      {
         _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
         // Copied to a list so the validators can be walked by index in a fixed order on every
         // call.
         _validators = validators.ToList();
      }

      public virtual bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
      {
         if (context.ThisObject != null)
         {
            var type = context.ThisObject.GetType();
            int i = 0;
            // A validator that accepts the type but reports unsafe does not end the search, so
            // later ones still get a chance; with A and B both accepting, A unsafe and B safe
            // gives false.
            while (i < _validators.Count)
            {
               var validator = _validators[i];
               if (validator.CanValidate(type))
               {
                  Logger.Debug(() =>
                     $"Validator '{validator.GetType().Name}' has declared an ability to verify type '{type.FullName}', this validator will be used to continue verification.");
                  if (validator.IsSafe(context.ThisObject, ref context, ref tracking))
                  {
                     Logger.Debug(() =>
                        $"Validator '{validator.GetType().Name}' determined that the use of the triggering signature was done so safely.");
                     return false;
                  }

                  Logger.Debug(() =>
                     $"Validator '{validator.GetType().Name}' detected an unsafe signature usage, triggering will continue.");
               }

               // Continue to next validator
               i++;
            }
         }

         // Reached with a null this object or when no validator found the use safe; changes
         // validators made through the ref context and tracking arguments carry into this call.
         return _defaultRuleTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
      }
   }
}
