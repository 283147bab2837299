/*
 * Evaluates untrusted-deserialization triggers, adding a check for ASP.NET view state formatters
 * before the base evaluator runs. When the hooked instance is an ObjectStateFormatter or
 * LosFormatter whose protections are confirmed, the trigger is reported as unsatisfied. Any other
 * instance, or an unconfirmed formatter, falls through to the base decision.
 */
using LanlaTra.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.DataFlow;
using System.Web.UI;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization
{
    public class UntrustedDeserializationTriggerEvaluator : BaseUntrustedDeserializationTriggerEvaluator
    {
        /// <summary>
        /// Both validators do their reflection lookups once, when this evaluator is constructed.
        /// </summary>
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();
        private readonly LosFormatterValidator _losFormatterValidator = new LosFormatterValidator();

        public UntrustedDeserializationTriggerEvaluator(DefaultRuleTriggerEvaluator defaultRuleTriggerEvaluator) : base(defaultRuleTriggerEvaluator)
        {
        }

        public override bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking)
        {
            if (context.ThisObject != null)
            {
                switch (context.ThisObject)
                {
                    case ObjectStateFormatter objectStateFormatter:
                        if (_objectStateFormatterValidator.AreValidationsConfirmed(objectStateFormatter))
                        {
                            // Returning false suppresses the trigger because the validator
                            // confirmed MAC, encryption or a MAC key.
                            return false;
                        }

                        break;

                    case LosFormatter losFormatter:
                        if (_losFormatterValidator.AreValidationsConfirmed(losFormatter))
                        {
                            return false;
                        }

                        break;
                }
            }

            return base.IsTriggerSatisfied(ref context, ref tracking);
        }
    }
}
