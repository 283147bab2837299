/*
 * Combines two fixed, built-in rules for one XmlSerializer.Deserialize overload into a single
 * data-flow action. The constructor parses an embedded trigger rule and an embedded propagator
 * rule from XML strings and wraps each in its action type. Execute then runs the trigger first and
 * the propagator second on the same call context. The trigger can report untrusted
 * deserialization, and the propagator carries taint from the serializer object to the first
 * argument.
 */
using System;
using System.Xml;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using DalteNo.Configurations;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Trigger.Builders;

namespace LanlaTra.Assess.DataFlow.Custom
{
    public class XmlSerializerCallbackAction : IDataFlowAction
    {
        private readonly IDataFlowAction _triggerAction;
        private readonly IDataFlowAction _propagatorAction;
        private readonly IStackTraceCache _stackTraceCache;

        /// <summary>
        /// Propagation rule: taint is kept from the serializer object ("O") onto parameter 0, the
        /// XmlReader, on entry only; the signature must match the instrumented overload exactly.
        /// </summary>
        private const string PropagatorRuleXml = @"<method     signature=""System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)""     source=""O""    target=""P0""    command=""KEEP""    enterOnly=""true""    scoped=""false""></method>";
        /// <summary>
        /// Trigger rule for the same overload. It checks parameter 1, the String argument, and the
        /// serializer object, each required to be tracked, with LIMITED_CHARS listed as a
        /// disallowed tag, and SOURCING as well for the object.
        /// </summary>
        private const string TriggerRuleXml = @"<event>    <method signature=""System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)"" enterOnly=""true"" />    <params>        <param index=""1"" tracked=""true"" disallowed-tags=""LIMITED_CHARS"" />    </params>    <object tracked=""true"" disallowed-tags=""LIMITED_CHARS,SOURCING"" /></event>";

        /// <summary>
        /// Public name constant for this callback action; nothing in this class reads it.
        /// </summary>
        public const string CallbackRuleName = "XmlSerializerCallbackAction";

        public XmlSerializerCallbackAction(
            IRequestContext requestContext,
            IAssessContext assessContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            _stackTraceCache = stackTraceCache;
            // Both inner actions are built once per instance, so each rule's XML is parsed only at
            // construction, not on every call.
            _triggerAction = CreateTriggerAction(requestContext, assessContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder);
            _propagatorAction = CreatePropagatorAction(config, assessContext, snapshotCreator);
        }

        public void Execute(ref DataFlowContext context)
        {
            // The trigger runs before propagation, so the vulnerability check sees the taint state
            // before parameter 0 receives the object's tags.
            _triggerAction.Execute(ref context);
            _propagatorAction.Execute(ref context);
        }

        private IDataFlowAction CreateTriggerAction(
            IRequestContext requestContext,
            IAssessContext assessContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(TriggerRuleXml);

            // The rule is named untrusted-deserialization and given an empty stack blacklist, and
            // the second constructor argument is passed as null.
            return new ComposableTriggerAction(
                TriggerRule.CreateFromXml("untrusted-deserialization", new StackBlacklist(new string[0]), true, xmlDocument.DocumentElement),
                null,
                triggerEvaluator,
                triggerEventBuilder,
                requestContext,
                assessContext,
                vulnerabilityReporter,
                exclusionManager,
                _stackTraceCache,
                vulnerabilityBuilder);
        }

        private IDataFlowAction CreatePropagatorAction(
            IConfiguration config,
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(PropagatorRuleXml);

            // The tag command comes from the factory, driven by the parsed rule's KEEP command.
            var rule = PropagatorRule.CreateFromXml(xmlDocument.DocumentElement);
            var tagCommandFactory = new TagCommandFactory(assessContext);
            var tagCommand = tagCommandFactory.Create(rule);

            // The propagator uses only the null check before lookup and a
            // SinglePropagatorTraceMapUpdater, with its own PropagationTraceBuilder made from the
            // config and snapshot creator.
            return new PropagatorAction(
                rule,
                RuleActionMapUtil.BuildSelectTargetFunction(rule.Target),
                new IgnoreNullTargetCondition(),
                new NormalTraceLookup(assessContext),
                new EventLimitReached(),
                new NormalTraceCreator(rule, tagCommand, new PropagationTraceBuilder(assessContext, config, snapshotCreator)),
                new SinglePropagatorTraceMapUpdater(assessContext));
        }
    }
}
