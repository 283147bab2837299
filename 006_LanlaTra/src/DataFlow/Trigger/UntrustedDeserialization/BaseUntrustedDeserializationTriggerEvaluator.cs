/*
 * Decides whether an intercepted deserialization call counts as a trigger. It looks at the object
 * the method runs on and returns false (not triggered) in two cases: an IFormatter with a Binder
 * set, or a Json.NET JsonSerializer called with exactly two parameters whose second parameter's
 * type passes the validator. Every other call, including one with no receiver object, is decided
 * by the evaluator the subclass passes to the constructor.
 */
using System;
using System.Runtime.Serialization;
using LanlaTra.DataFlow;
using Newtonsoft.Json;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization 
{ 
    public abstract class BaseUntrustedDeserializationTriggerEvaluator : ITriggerEvaluator 
    { 
        private readonly ITriggerEvaluator _defaultRuleTriggerEvaluator; 
        private readonly JsonNetSerializerValidator _jsonNetSerializerValidator = new JsonNetSerializerValidator();

        protected BaseUntrustedDeserializationTriggerEvaluator(ITriggerEvaluator defaultRuleTriggerEvaluator) 
        { 
            _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator; 
        }

        public virtual bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking)
        {            
            if (context.ThisObject != null)
            {
                if (context.ThisObject is IFormatter formatter && formatter.Binder != null)
                {
                    return false;
                }

                if (context.ThisObject is JsonSerializer serializer && context.ParamArray.Length == 2)
                {
                    var param = context.ParamArray[1];

                    // The second argument may itself be a Type, as in the Deserialize(reader,
                    // Type) overload, or an object whose runtime type is used; a null argument
                    // gives a null type.
                    Type methodParamType = (param as Type) ?? param?.GetType();

                    if (_jsonNetSerializerValidator.AreValidationsConfirmed(serializer, methodParamType))
                    {
                        return false;
                    }
                }
            }
            
            return _defaultRuleTriggerEvaluator.IsTriggerSatisfied(ref context, ref tracking); 
        } 
    } 
}
