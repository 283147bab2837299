/*
 * Turns each ControlRule into a PropagatorAction that marks data either as sanitized or as
 * validated. For each rule it picks a target selector, a pre-lookup condition and an update
 * precondition, then takes the sanitizer or the validator path. The lookup, the sanitizer map
 * updater and the two composite pre-lookup conditions are built once per factory and shared by
 * every action it creates. The event-limit check, the do-nothing updater and the always-update
 * precondition are static, so all factories share them.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Control;

public class ControlActionFactory
{
	private readonly IThreadDataContainer _threadDataContainer;

	private readonly ILoggingExtensions _loggingExtensions;

	private readonly IPropagationTraceBuilder _traceBuilder;

	private readonly NormalTraceLookup _normalTraceLookup;

	private readonly SanitizerTraceMapUpdater _sanitizerTraceMapUpdater;

	private static readonly EventLimitReached EventLimitReached = new EventLimitReached();

	private static readonly DoNothingMapUpdater DoNothingMapUpdater = new DoNothingMapUpdater();

	private static readonly AlwaysUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();

	/// <summary>
	/// Built once in the constructor and reused for every rule whose target is System.String: it
	/// skips null or empty targets and also applies the propagation event limit.
	/// </summary>
	private readonly CompositeBeforeTraceLookupCondition _ignoreNullOrEmptyComposite;

	/// <summary>
	/// Used for non-string targets, where only null is skipped; both composites list the null check
	/// before the event-limit condition.
	/// </summary>
	private readonly CompositeBeforeTraceLookupCondition _ignoreNullComposite;

	public ControlActionFactory(IThreadDataContainer threadDataContainer, ILoggingExtensions loggingExtensions, IPropagationTraceBuilder traceBuilder, PropagationEventLimitLookupCondition propagationEventLimitLookupCondition)
	{
		_threadDataContainer = threadDataContainer;
		_loggingExtensions = loggingExtensions;
		_traceBuilder = traceBuilder;
		_normalTraceLookup = new NormalTraceLookup(threadDataContainer);
		_sanitizerTraceMapUpdater = new SanitizerTraceMapUpdater(threadDataContainer);
		_ignoreNullOrEmptyComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
		{
			new IgnoreNullOrEmptyTargetCondition(),
			propagationEventLimitLookupCondition
		});
		_ignoreNullComposite = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
		{
			new IgnoreNullTargetCondition(),
			propagationEventLimitLookupCondition
		});
	}

	/// <summary>
	/// Any rule whose name contains "validators" becomes a validator; the match is ordinal and
	/// case-sensitive, so "x-validators" takes the validator path while "Validators-x" becomes a
	/// sanitizer. The target selector and both conditions are computed first, so the two paths
	/// receive identical inputs.
	/// </summary>
	public IDataflowAction Create(ControlRule controlRule)
	{
		SelectTargetDelegate selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target);
		IBeforeTraceLookupCondition beforeLookupCondition = CreateBeforeTraceLookupCondition(controlRule);
		ITraceUpdatePrecondition traceUpdateCondition = CreateTraceUpdatePrecondition(controlRule);
		if (!controlRule.Name.Contains("validators"))
		{
			return CreateSanitizer(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdateCondition);
		}
		return CreateValidator(controlRule, selectTargetFunction, beforeLookupCondition, traceUpdateCondition);
	}

	/// <summary>
	/// Only a rule with a non-empty stack deny list gets its own StackDenyListPrecondition; an
	/// empty list shares the static always-update precondition.
	/// </summary>
	private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(DataflowRule rule)
	{
		if (rule.StackDenyList.Length != 0)
		{
			return new StackDenyListPrecondition(rule);
		}
		return AlwaysUpdateCondition;
	}

	private IBeforeTraceLookupCondition CreateBeforeTraceLookupCondition(ControlRule controlRule)
	{
		if (!controlRule.IsTargetOfType("System.String"))
		{
			return _ignoreNullComposite;
		}
		return _ignoreNullOrEmptyComposite;
	}

	/// <summary>
	/// A sanitizer writes its new trace back through the shared SanitizerTraceMapUpdater, which the
	/// validator path does not use.
	/// </summary>
	private IDataflowAction CreateSanitizer(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
	{
		SanitizerTagCommand tagCommand = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
		return new PropagatorAction(controlRule, selectTargetFunction, beforeLookupCondition, _normalTraceLookup, EventLimitReached, new NormalTraceCreator(controlRule, tagCommand, _traceBuilder), traceUpdatePrecondition, _sanitizerTraceMapUpdater, _threadDataContainer);
	}

	/// <summary>
	/// A validator's trace is not written into the trace map by this action, because the shared
	/// DoNothingMapUpdater stands in for a real updater; ValidatorTraceCreator also receives the
	/// logging extensions.
	/// </summary>
	private IDataflowAction CreateValidator(ControlRule controlRule, SelectTargetDelegate selectTargetFunction, IBeforeTraceLookupCondition beforeLookupCondition, ITraceUpdatePrecondition traceUpdatePrecondition)
	{
		// For a validator returning System.Boolean, a CancelOnFalseBoolReturn condition is
		// appended after the existing pre-lookup condition, wrapped in a new composite built for
		// this rule only; Boolean.Parse also returns a bool but is explicitly left out.
		if (controlRule.MethodSignature != "System.Boolean System.Boolean.Parse(System.String)" && controlRule.SigInfo.ReturnType == "System.Boolean")
		{
			beforeLookupCondition = new CompositeBeforeTraceLookupCondition(new List<IBeforeTraceLookupCondition>
			{
				beforeLookupCondition,
				new CancelOnFalseBoolReturn()
			});
		}
		ValidatorTagCommand tagCommand = new ValidatorTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);
		return new PropagatorAction(controlRule, selectTargetFunction, beforeLookupCondition, _normalTraceLookup, EventLimitReached, new ValidatorTraceCreator(controlRule, tagCommand, _traceBuilder, _loggingExtensions), traceUpdatePrecondition, DoNothingMapUpdater, _threadDataContainer);
	}
}
