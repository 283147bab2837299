/*
 * Runs one trigger rule against a dataflow context and, if every check passes, reports a finding
 * for the current request. Execute takes the context through a fixed chain: the stack deny list,
 * the optional cancel condition, the evaluator, the exclusion check, event building and
 * vulnerability building. Any step can stop it early. The evaluator is given a fresh
 * TrackingContext that the later steps then read, so it must run before them.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger
{
	/// <summary>
	/// Evaluates an object action against a compiled DataFlowTrigger
	/// </summary>
	public class ComposableTriggerAction : IDataFlowAction
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ComposableTriggerAction));

		private readonly TriggerRule _rule;
		private readonly IBeforeTriggerEvaluation _beforeTriggerCondition;
		private readonly ITriggerEvaluator _triggerEvaluator;
		private readonly ITriggerEventBuilder _triggerEventBuilder;
		private readonly IRequestContext _requestContext;
		private readonly IVulnerabilityReporter _vulnerabilityReporter;
		private readonly IVulnerabilityExclusionManager _exclusionManager;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
		private readonly bool _checkDenylist;

		public ComposableTriggerAction(
			TriggerRule rule,
			IBeforeTriggerEvaluation beforeTriggerEvaluationCondition,
			ITriggerEvaluator triggerEvaluator,
			ITriggerEventBuilder triggerEventBuilder,
			IRequestContext requestContext,
			IVulnerabilityReporter vulnerabilityReporter,
			IVulnerabilityExclusionManager exclusionManager,
			IStackTraceCache stackTraceCache,
			IVulnerabilityBuilder vulnerabilityBuilder
		)
		{
			_rule = rule;
			_beforeTriggerCondition = beforeTriggerEvaluationCondition;
			_triggerEvaluator = triggerEvaluator ?? throw new ArgumentNullException(nameof(triggerEvaluator));
			_triggerEventBuilder = triggerEventBuilder ?? throw new ArgumentNullException(nameof(triggerEventBuilder));
			_requestContext = requestContext;
			_vulnerabilityReporter = vulnerabilityReporter;
			_exclusionManager = exclusionManager;
			_stackTraceCache = stackTraceCache;
			_vulnerabilityBuilder = vulnerabilityBuilder;
			// This is worked out once so that later calls skip the stack trace lookup when the
			// rule has no deny list. A null list and an empty list both count as none.
			_checkDenylist = rule.StackDenyList != null && rule.StackDenyList.Length > 0;
		}

		public void Execute(ref DataFlowContext context)
		{
			// If the stack matches the deny list, the trigger is dropped before any other check
			// runs.
			if (_checkDenylist && _rule.StackDenyList.Matches(context.GetStackTrace(_stackTraceCache)))
			{
				return;
			}

			// The cancel condition is optional, and both a null condition and a false answer let
			// evaluation go on.
			if (_beforeTriggerCondition?.ShouldCancelTrigger(ref context) == true)
			{
				return;
			}

			// A new tracking context on each call keeps one evaluation's tracking data out of the
			// next.
			var trackingContext = new TrackingContext();
			if (!_triggerEvaluator.IsSatisfied(_rule, ref context, trackingContext))
			{
				return;
			}

			if (_exclusionManager.IsFindingExcluded(ref context, trackingContext, _rule.Name))
			{
				return;
			}

			AssessEvent assessEvent = _triggerEventBuilder.Create(_rule, ref context, trackingContext);
			if (assessEvent == null)
			{
				return;
			}

			FindingSensors vulnerability = _vulnerabilityBuilder.Build(_rule.Name, assessEvent, trackingContext.PreviousTraces);
			if (vulnerability == null)
			{
				return;
			}

			ReportVulnerability(vulnerability);
		}

		private void ReportVulnerability(FindingSensors vulnerability)
		{
			var request = _requestContext.Current;
			// The message is built inside a lambda, so it is only formatted if the logger calls
			// it. A missing request or URI shows as unknown.
			Logger.Debug(() => {
				string rule = vulnerability.RuleId;
				string uri = request?.Uri ?? "unknown";
				var frameworkType = request?.Activity?.Framework;
				return $"Dataflow Finding '{rule}' for {uri}. Framework: {frameworkType}";
			});

			_vulnerabilityReporter.SendFinding(request, vulnerability);
		}
	}
}
