using System;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe
{
    /// <summary>
    /// Gates the default trigger check behind the rule's DTD-allowed check. For methods that return
    /// an XmlReader, the taint of the input is first propagated onto the returned reader, so that
    /// later triggers on that reader see it as tracked.
    /// </summary>
    public class XxeTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IDtdAllowedDetector _dtdAllowedDetector;
        private readonly ITriggerEvaluator _defaultTriggerEvaluator;
        private readonly IDataflowAction _propagatorAction;

        public XxeTriggerEvaluator(TriggerRule rule, IDtdAllowedDetector dtdAllowedDetector, Func<IDataflowAction> makePropagatorAction, ITriggerEvaluator defaultTriggerEvaluator)
        {
            _dtdAllowedDetector = dtdAllowedDetector;
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
            _propagatorAction = rule.SigInfo?.ReturnType == "System.Xml.XmlReader" ? makePropagatorAction() : null;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            // Propagation runs before the DTD check, so the reader is tracked even when no XXE
            // finding is made.
            _propagatorAction?.Execute(ref context);

            return _dtdAllowedDetector.IsXxeAllowed(ref context) && _defaultTriggerEvaluator.IsSatisfied(rule, ref context, tracking);
        }
    }
}
