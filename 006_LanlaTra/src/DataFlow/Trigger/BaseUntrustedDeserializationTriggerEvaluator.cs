using LanlaTra.DataFlow;
using System.Runtime.Serialization;
using DalteNo.Policy;

namespace LanlaTra.DataFlow.Trigger
{
    public abstract class BaseUntrustedDeserializationTriggerEvaluator : ITriggerEvaluator
    {
        private readonly TriggerRule _triggerRule;

        private readonly DefaultRuleTriggerEvaluator _defaultRuleTriggerEvaluator;

        protected BaseUntrustedDeserializationTriggerEvaluator(TriggerRule triggerRule, DefaultRuleTriggerEvaluator defaultRuleTriggerEvaluator)
        {
            _triggerRule = triggerRule;
            _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
        }


        public virtual bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Only IFormatter instances with a binder are excluded here; every other case goes to
            // the default rule.
            if (context.ThisObject != null)
            {
                // test if the deserializer is unsecure/unsafe by testing fields on the object
                IFormatter formatter = context.ThisObject as IFormatter;
                // A formatter with any binder set never triggers, whatever that binder allows.
                if (formatter != null && formatter.Binder != null)
                {
                    // if the binder is set, we can be assured this is "safe", otherwise
                    // it's unsafe, and we report the exploit
                    return false;
                }
            }

            return this._defaultRuleTriggerEvaluator.IsTriggerSatisfied(ref context, ref tracking);
        }
    }
}
