/*
 * Reports a trigger for an XmlTextReader call instead of using the rule's pattern checks. The call
 * must have a non-null first argument, the receiver must be an XmlTextReader with ProhibitDtd off,
 * and that reader must itself be tracked. Exclusions and reporting then follow the shared path.
 */
using LanlaTra.Sensors;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using DalteNo.Policy;
using LanlaTra.Findings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.DataFlow.Trigger.Xxe
{
    public class XxeSetXmlResolver : BaseTriggerAction
    {
        public XxeSetXmlResolver(TriggerRule triggerRule, SensorsInitState sensorInitState, IEnumerable<LanlaTra.Sensors.ISensorPlugin> sensorPlugins, IAgentContext agentContext, FindingHelper findingHelper)
            : base(sensorInitState, sensorPlugins, agentContext, findingHelper)
        {
            Rule = triggerRule;
        }

        public override void Execute(ref DataFlowContext context)
        {
            if (context.ParamArray == null || context.ParamArray.Length == 0)
            {
                return;
            }
            if (context.ParamArray[0] == null)
            {
                return;
            }
            // Receivers of any other type are ignored, and readers with ProhibitDtd set do not
            // fire.
            if (!(context.ThisObject is XmlTextReader xmlTextReader))
            {
                return;
            }
            if (xmlTextReader.ProhibitDtd)
            {
                return;
            }

            var tracking = new TrackingContext();
            if (_assessContext.TraceMap.TryGetValue(xmlTextReader, out AssessTrace ctrace))
            {
                tracking.ThisObjectTracked = true;
                tracking.AddTrace(ctrace);
            }

            // Only a reader found in the trace map can fire, and its trace becomes the finding's
            // history.
            if (ctrace == null)
            {
                DalteNo.Utilities.Logging.LogVerbose("XXETrigger.Execute XXE rule not satisfied (safe) - XmlTextReader not tracked.");
                return;
            }

            if (IsFindingExcluded(ref tracking, context.StackTrace))
            {
                return;
            }

            AssessEvent triggerEvent = CreateTriggerEvent(ref context, ref tracking);
            AddSensorFindingToRequest(tracking.PreviousTraces, triggerEvent);
        }
    }
}
