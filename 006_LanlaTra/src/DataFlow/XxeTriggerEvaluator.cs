/*
 * Wraps the default rule evaluator for XXE triggers: a DTD-allowed detector must approve the call
 * before the default rule checks run, and for methods returning System.Xml.XmlReader a propagator
 * action runs first.
 */
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.DataFlow;
using LanlaTra.DataFlow.Trigger.Xxe;
using System;

namespace LanlaTra.DataFlow {
    public class XxeTriggerEvaluator : ITriggerEvaluator {
        private readonly TriggerRule _triggerRule;
        private readonly DefaultRuleTriggerEvaluator _defaultRuleTriggerEvaluator;
        private readonly IDtdAllowedDetector _dtdAllowedDetector;
        private bool _xmlReaderPropagator;
        private readonly IDataFlowAction _propAction;

        public XxeTriggerEvaluator(TriggerRule triggerRule, IDtdAllowedDetector dtdAllowedDetector, Func<IDataFlowAction> makePropagatorAction, 
                    DefaultRuleTriggerEvaluator defaultRuleTriggerEvaluator) {
            _triggerRule = triggerRule;
            _defaultRuleTriggerEvaluator = defaultRuleTriggerEvaluator;
            _dtdAllowedDetector = dtdAllowedDetector;
            // The return type is checked once here, so the propagator action is created only for
            // XmlReader-returning signatures and reused on every call.
            if (triggerRule.SigInfo.ReturnType == "System.Xml.XmlReader") {
                _xmlReaderPropagator = true;
                _propAction = makePropagatorAction();
            }
            else {
                _xmlReaderPropagator = false;
                _propAction = null;
            }
        }

        public bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking) {

            // The action runs before and regardless of the DTD and rule checks, so it executes
            // even when the trigger ends up not satisfied.
            if (_xmlReaderPropagator) {
                _propAction.Execute(ref context);
            }

            if (!_dtdAllowedDetector.IsXxeAllowed(ref context)) {
                Logging.LogVerbose("XXETrigger.Execute XXE - DTD not allowed (safe) for: " + _triggerRule.MethodSignature);
                return false;
            }

            return _defaultRuleTriggerEvaluator.IsTriggerSatisfied(ref context, ref tracking);
        }
    }
}
