using LanlaTra.DataFlow.Trigger;
using DalteNo.Policy;
using LanlaTra.DataFlow;
using System.Web.UI;

namespace LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization {
    public class UntrustedDeserializationTriggerEvaluator : BaseUntrustedDeserializationTriggerEvaluator {
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator;

        public UntrustedDeserializationTriggerEvaluator(
            TriggerRule triggerRule,
            DefaultRuleTriggerEvaluator defaultRuleTriggerEvaluator
        ) : base(triggerRule, defaultRuleTriggerEvaluator) {
            _objectStateFormatterValidator = new ObjectStateFormatterValidator();
        }

        /// <summary>
        /// Only ObjectStateFormatter instances can be suppressed; all other receivers go straight
        /// to the default evaluation.
        /// </summary>
        public override bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking) {
            if (context.ThisObject != null) {
                // For any rules that target ObjectStateFormatter only, we check to see whether or not the type
                // is protected by the default ViewState mac key checks. If so, we default to not reporting because
                // attacks this rule is concerned with will require the ability to re-hash MAC header with a new key
                if (context.ThisObject is ObjectStateFormatter formatter) {
                    if (_objectStateFormatterValidator.AreValidationsConfirmed(formatter)) {
                        return false;
                    }
                }
            }
            
            return base.IsTriggerSatisfied(ref context, ref tracking);
        }
    }
}
