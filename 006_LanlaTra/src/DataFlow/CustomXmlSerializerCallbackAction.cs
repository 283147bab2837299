/*
 * Handles calls to XmlSerializer.Deserialize(XmlReader, String, XmlDeserializationEvents) by
 * running an untrusted-deserialization trigger check and then propagating tracking for the same
 * call. The constructor parses two embedded XML rule definitions and builds one trigger action and
 * one propagator action from them. Both actions are kept for the life of the instance. On every
 * call, Execute hands the same context by reference to the trigger first and to the propagator
 * second.
 */
using LanlaTra.ActionMap;
using LanlaTra.Assess.Reporting;
using LanlaTra.Sensors;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Exclusions;
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.DataFlow
{
    public class CustomXmlSerializerCallbackAction : IDataFlowAction
    {
        private readonly IDataFlowAction _triggerAction;
        private readonly IDataFlowAction _propagatorAction;

        public const string CallbackRuleName = "CustomXmlSerializerCallbackAction";

        /// <summary>
        /// Propagator rule for the same signature as TriggerRuleXml. PropagatorRule.CreateFromXml
        /// reads its source and target attributes, and the target later becomes the selector
        /// function that PropagatorAction uses.
        /// </summary>
        private const string PropagatorRuleXml = "<method " +
                "    signature=\"System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)\" " +
                "    source=\"O\"" +
                "    target=\"P0\"" +
                "    command=\"KEEP\"" +
                "    enterOnly=\"true\"" +
                "    scoped=\"false\">" +
            "</method>";

        /// <summary>
        /// Trigger rule that checks both the parameter at index 1 and the receiving object as
        /// tracked. Each has its own disallowed-tags list, and the object's list adds SOURCING to
        /// LIMITED_CHARS.
        /// </summary>
        private const string TriggerRuleXml = "<event>" +
            "    <method signature=\"System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)\" enterOnly=\"true\" />" +
            "    <params>" +
                "        <param index=\"1\" tracked=\"true\" disallowed-tags=\"LIMITED_CHARS\" />" +
            "    </params>" +
            "    <object tracked=\"true\" disallowed-tags=\"LIMITED_CHARS,SOURCING\" />" +
            "</event>";

        /// <summary>
        /// Only the trigger action needs the plugins, reporter, exclusion manager and config. The
        /// propagator is built from the sensor state and assess context alone.
        /// </summary>
        public CustomXmlSerializerCallbackAction(
            SensorsInitState sensorState, 
            IAssessContext assessContext, 
            IEnumerable<ISensorPlugin> sensorPlugins, 
            IAgentContext agentContext, 
            IVulnerabilityReporter vulnerabilityReporter, 
            IExclusionManager exclusionManager,
            IConfig config)
        {
            _triggerAction = CreateTriggerAction(sensorState, assessContext, sensorPlugins, agentContext, vulnerabilityReporter, exclusionManager, config);
            _propagatorAction = CreatePropagatorAction(sensorState, assessContext);
        }

        public void Execute(ref DataFlowContext context)
        {
            // The trigger runs first, so it evaluates the context before the propagator acts on
            // it.
            _triggerAction.Execute(ref context);
            _propagatorAction.Execute(ref context);
        }

        private IDataFlowAction CreateTriggerAction(
            SensorsInitState sensorState, 
            IAssessContext assessContext, 
            IEnumerable<ISensorPlugin> sensorPlugins,
            IAgentContext agentContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IExclusionManager exclusionManager,
            IConfig config)
        {
            var xmlDoc = new XmlDocument();
            // The constant rule text is parsed once per instance, on the constructor path, not on
            // each Execute.
            xmlDoc.LoadXml(TriggerRuleXml);

            // The rule is named untrusted-deserialization and gets an empty StackBlacklist. The
            // evaluator and the event creator below are both built around this same rule instance.
            var triggerRule = TriggerRule.CreateFromXml("untrusted-deserialization", new StackBlacklist(), true, xmlDoc.DocumentElement);
            return new ComposableTriggerAction(
                triggerRule, null, 
                new DefaultRuleTriggerEvaluator(triggerRule, assessContext),
                new DefaultTriggerEventCreator(triggerRule, assessContext),
                sensorState, sensorPlugins, agentContext, vulnerabilityReporter, exclusionManager, config);
        }

        private IDataFlowAction CreatePropagatorAction(SensorsInitState sensorState, IAssessContext assessContext)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(PropagatorRuleXml);

            var propagatorRule = PropagatorRule.CreateFromXml(xmlDoc.DocumentElement);

            return new PropagatorAction(
                propagatorRule, assessContext, sensorState, 
                RuleActionMapUtil.BuildSelectTargetFunction(propagatorRule.Target),
                new IgnoreNullTargetCondition(),
                new NormalTraceLookup(),
                new EventLimitReached(),
                new NormalTraceCreator(),
                new SinglePropagatorTraceMapUpdater());
        }
    }
}
