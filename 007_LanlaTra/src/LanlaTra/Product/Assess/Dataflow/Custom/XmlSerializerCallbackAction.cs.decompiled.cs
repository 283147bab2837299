/*
 * Wraps XmlSerializer.Deserialize with two hard-coded actions that run in sequence on each call.
 * The first is an untrusted-deserialization trigger that can report a finding; the second is a
 * propagator between the pointers named "O" and "P0". Both actions are assembled once in the
 * constructor from the injected services, each with its own lookup, trace builder and map updater.
 * Execute runs the trigger before the propagator.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Custom;

public class XmlSerializerCallbackAction : IDataflowAction
{
	private readonly IDataflowAction _triggerAction;

	private readonly IDataflowAction _propagatorAction;

	private readonly IStackTraceCache _stackTraceCache;

	public const string CallbackRuleName = "XmlSerializerCallbackAction";

	public XmlSerializerCallbackAction(IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache, IVulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
	{
		// Must be assigned before CreateTriggerAction runs, because that method reads
		// _stackTraceCache instead of taking it as a parameter; swapping the lines would hand the
		// trigger a null cache.
		_stackTraceCache = stackTraceCache;
		_triggerAction = CreateTriggerAction(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder);
		_propagatorAction = CreatePropagatorAction(config, threadDataContainer, eventIdProvider, snapshotCreator);
	}

	/// <summary>
	/// The trigger is evaluated first, so it sees the trace state as it was before this call's
	/// propagation updates the trace map.
	/// </summary>
	public void Execute(ref DataflowContext context)
	{
		_triggerAction.Execute(ref context);
		_propagatorAction.Execute(ref context);
	}

	private IDataflowAction CreateTriggerAction(IThreadDataContainer threadDataContainer, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
	{
		// Matches on the full signature with the EnterOnlySensorEventTransform; the propagator
		// rule below uses useFullSignature false and the unscoped transform.
		CommonRuleDetails commonRuleDetails = new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)", useFullSignature: true, "EnterOnlySensorEventTransform", isExcluded: false, enableReferenceTracking: false, null, null, null);
		TriggerRule triggerRule = new TriggerRule("untrusted-deserialization", commonRuleDetails, new StackDenylist(null), OperationType.None);
		// The parameter pattern is created with 1 and lists LimitedChars. The instance pattern is
		// created with 0 and lists LimitedChars and Sourcing. Both use tag-based triggering.
		triggerRule.Parameters = new ObjectPattern[1] { TriggerRule.CreateObjectPattern("untrusted-deserialization", 1, isTagBasedTriggering: true, new EventTag[1] { EventTag.LimitedChars }) };
		triggerRule.ThisObject = TriggerRule.CreateObjectPattern("untrusted-deserialization", 0, isTagBasedTriggering: true, new EventTag[2] { EventTag.LimitedChars, EventTag.Sourcing });
		return new ComposableTriggerAction(triggerRule, null, triggerEvaluator, triggerEventBuilder, threadDataContainer, vulnerabilityReporter, exclusionManager, _stackTraceCache, vulnerabilityBuilder);
	}

	private IDataflowAction CreatePropagatorAction(IConfiguration config, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, ISnapshotCreator snapshotCreator)
	{
		// Data pointers are parsed from the short forms "O" for the source list and "P0" for the
		// target; the tag command is then built from the rule by TagCommandFactory rather than
		// created directly.
		PropagatorRule propagatorRule = new PropagatorRule(new CommonRuleDetails("System.Object System.Xml.Serialization.XmlSerializer.Deserialize(System.Xml.XmlReader,System.String,System.Xml.Serialization.XmlDeserializationEvents)", useFullSignature: false, "UnscopedEnterOnlySensorEventTransform", isExcluded: false, enableReferenceTracking: false, null, null, null), DataPointer.CreateSourceList("O"), DataPointer.CreateTarget("P0"), TagCommand.KEEP, new StackDenylist(null), OperationType.None);
		ITagCommand tagCommand = new TagCommandFactory(threadDataContainer).Create(propagatorRule);
		// Unlike the ControlActionFactory actions, this one skips only null targets, with no
		// event-limit pre-lookup check. It always updates and writes through a
		// SinglePropagatorTraceMapUpdater. A new EventLimitReached and a new trace builder are
		// created for each instance.
		return new PropagatorAction(rule: propagatorRule, selectTargetFunction: RuleActionMapUtil.BuildSelectTargetFunction(propagatorRule.Target), lookupCondition: new IgnoreNullTargetCondition(), lookup: new NormalTraceLookup(threadDataContainer), createCondition: new EventLimitReached(), creator: new NormalTraceCreator(propagatorRule, tagCommand, new PropagationTraceBuilder(eventIdProvider, config, snapshotCreator)), updateCondition: new AlwaysUpdatePrecondition(), mapUpdater: new SinglePropagatorTraceMapUpdater(threadDataContainer), threadDataContainer: threadDataContainer);
	}
}
