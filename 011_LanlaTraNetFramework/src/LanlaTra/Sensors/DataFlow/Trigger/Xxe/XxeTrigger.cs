/*
 * Reports an XXE finding when an instrumented XML method runs with tracked data while DTD
 * processing is allowed. The constructor builds an optional propagator once, and Execute runs on
 * each call. Execute first tags any returned XmlReader, then stops at the first failing check (DTD
 * allowed, rule satisfied, previous traces present, not excluded) before recording the finding.
 */
using LanlaTra.DataFlow.Trigger.Xxe;
using LanlaTra.Sensors;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using System.Collections.Generic;
using LanlaTra.DataFlow;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Sensors;

namespace LanlaTra.Sensors.DataFlow.Trigger.Xxe
{
    public class XxeTrigger : BaseTriggerAction
    {
        /// <summary>
        /// True only when the rule's method returns System.Xml.XmlReader; _propAction is set only
        /// in that case.
        /// </summary>
        private readonly bool _xmlReaderPropagator = false;
        private readonly IDataFlowAction _propAction;

        public IDtdAllowedDetector DtdAllowedDetector { get; }

        public XxeTrigger(TriggerRule triggerRule, IDtdAllowedDetector dtdAllowedDetector, SensorsInitState sensorInitState, IEnumerable<ISensorPlugin> sensorPlugins, IAgentContext agentContext, FindingHelper findingHelper)
            : base(sensorInitState, sensorPlugins, agentContext, findingHelper)
        {
            Rule = triggerRule;
            DtdAllowedDetector = dtdAllowedDetector;

            // For example, a rule whose signature returns System.Xml.XmlReader gets a propagator
            // that adds argument 0's tags to the returned reader on creation.
            if (triggerRule.SigInfo.ReturnType == "System.Xml.XmlReader")
            {
                _xmlReaderPropagator = true;
                // Create XmlReader prop action
                var propRule = new PropagatorRule(Rule.GetCommonRuleDetails(), new[] { new DataPointer("source", DataPointerType.ARGUMENT, 0) }, new DataPointer("target", DataPointerType.RETURN), TagCommand.ADD, OperationType.CREATE);
                _propAction = NetFrameworkDataFlowActionCreator.BuildPropagatorAction(propRule, sensorInitState, agentContext.Assess);
            }
        }

        public override void Execute(ref DataFlowContext context)
        {
            // Propagation runs before the DTD check, so a returned reader carries its input's
            // traces even when no finding is reported here.
            if (_xmlReaderPropagator)
            {
                // Need to tag resulting XmlReader object with appropriate (untrusted) trace
                _propAction.Execute(ref context);
            }

            // Special case -- would treat DTD as "no effect" and just trigger library violation.  Instead, we have a defined code path that handles this case.
            if (!DtdAllowedDetector.IsXxeAllowed(ref context))
            {
                Logging.LogVerbose("XXETrigger.Execute XXE - DTD not allowed (safe) for:{0}", new object[] { Rule.MethodSignature });
                return;
            }

            // IsRuleSatisfied fills this context, and its PreviousTraces become the finding's
            // evidence below.
            var tc = new TrackingContext();
            if (!IsRuleSatisfied(ref context, ref tc))
            {
                Logging.LogVerbose("XXETrigger.Execute XXE rule not satisfied (safe) for:{0}", new object[] { Rule.MethodSignature });
                return;
            }

            if (tc.PreviousTraces == null || tc.PreviousTraces.Count == 0)
            {
                // Shouldn't happen
                Logging.LogVerbose("XXETrigger.Execute XXE rule satisfied but found no previous traces (?!?, safe) for:{0}", new object[] { Rule.MethodSignature });
                return;
            }

            // Exclusion is checked against the current stack trace only after every other
            // condition holds.
            if (IsFindingExcluded(ref tc, context.StackTrace)) {
                return;
            }

            var triggerEvent = CreateTriggerEvent(ref context, ref tc);

            // The finding is attached to the current request along with the traces that reached
            // this call.
            AddSensorFindingToRequest(tc.PreviousTraces, triggerEvent);
        }
    }
}
