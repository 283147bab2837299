/*
 * Builds the dataflow action for each trigger rule, chosen mainly by the rule's name. A
 * "stored-xss" rule gets an action picked by its exact method signature. A "cmd-injection" rule
 * first asks its own factory and uses the default action if that returns null. A "reflected-xss"
 * rule gets the default action with the XSS vulnerability builder, and any other name gets the
 * plain default. The default action combines a before-evaluation step, an evaluator and the shared
 * reporting collaborators into a ComposableTriggerAction, or returns the shared no-op action when
 * no evaluator is available.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Diagnosis.TraceActions;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
	public class TriggerActionFactory : ITriggerActionFactory
	{
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IVulnerabilityReporter _vulnerabilityReporter;
		private readonly IVulnerabilityExclusionManager _exclusionManager;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
		/// <summary>
		/// Declared as the interface, but the constructor fills it from the concrete
		/// XssVulnerabilityBuilder; only "reflected-xss" rules use it.
		/// </summary>
		private readonly IVulnerabilityBuilder _xssVulnerabilityBuilder;
		private readonly IBeforeTriggerEvaluationFactory _beforeTriggerEvaluationFactory;
		private readonly ITriggerEvaluatorFactory _triggerEvaluatorFactory;
		private readonly ICmdInjectionTriggerActionFactory _cmdInjectionTriggerActionFactory;
		private readonly ITriggerEventBuilder _triggerEventBuilder;
		private readonly IEventIdProvider _eventIdProvider;
		private readonly ISnapshotCreator _snapshotCreator;
		private readonly IStoredXssManager _storedXssManager;

		/// <summary>
		/// The two builder parameters have concrete types, so each builder field receives its own
		/// distinct implementation.
		/// </summary>
		public TriggerActionFactory(
			IThreadDataContainer threadDataContainer,
			IVulnerabilityReporter vulnerabilityReporter,
			IVulnerabilityExclusionManager exclusionManager,
			IStackTraceCache stackTraceCache,
			VulnerabilityBuilder vulnerabilityBuilder,
			XssVulnerabilityBuilder xssVulnerabilityBuilder,
			ITriggerEvaluatorFactory triggerEvaluatorFactory,
			ICmdInjectionTriggerActionFactory cmdInjectionTriggerActionFactory,
			IBeforeTriggerEvaluationFactory beforeTriggerEvaluationFactory,
			ITriggerEventBuilder triggerEventBuilder,
			IEventIdProvider eventIdProvider,
			ISnapshotCreator snapshotCreator,
			IStoredXssManager storedXssManager)
		{
			_threadDataContainer = threadDataContainer;
			_vulnerabilityReporter = vulnerabilityReporter;
			_exclusionManager = exclusionManager;
			_stackTraceCache = stackTraceCache;
			_vulnerabilityBuilder = vulnerabilityBuilder;
			_xssVulnerabilityBuilder = xssVulnerabilityBuilder;
			_beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
			_triggerEvaluatorFactory = triggerEvaluatorFactory;
			_cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
			_triggerEventBuilder = triggerEventBuilder;
			_eventIdProvider = eventIdProvider;
			_snapshotCreator = snapshotCreator;
			_storedXssManager = storedXssManager;
		}

		public IDataflowAction Create(TriggerRule rule)
		{
			// Names are compared exactly and are case-sensitive; any unlisted name skips the
			// switch and gets the default action with the general builder.
			switch (rule.Name)
			{
			case "stored-xss":
				return CreateStoredXssTriggerActionHandler(rule);

			case "cmd-injection":
				// A null result means the command-injection factory has no handler for this rule;
				// the break then drops to the default action below.
				var commandInjectionTriggerActionHandler = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
				if (commandInjectionTriggerActionHandler != null)
				{
					return commandInjectionTriggerActionHandler;
				}
				break;

			case "reflected-xss":
				return CreateDefaultAction(rule, _xssVulnerabilityBuilder);
			}
			return CreateDefaultAction(rule);
		}

		private IDataflowAction CreateDefaultAction(TriggerRule rule, IVulnerabilityBuilder builder = null)
		{
			// The before-trigger step is created before the evaluator is checked, so when the
			// evaluator is null it is created and then discarded.
			var beforeTriggerEvaluation = _beforeTriggerEvaluationFactory.Create(rule);
			var triggerEvaluator = _triggerEvaluatorFactory.Create(rule);
			// Unknown names get a default evaluator from TriggerEvaluatorFactory, so null can only
			// come from one of its dedicated factories.
			if (triggerEvaluator == null)
			{
				return DoNothingAction.Shared;
			}

			// A null builder, the parameter's default, selects the general builder; only the
			// "reflected-xss" path passes one explicitly.
			var vulnerabilityBuilder = builder ?? _vulnerabilityBuilder;
			return new ComposableTriggerAction(
				rule,
				beforeTriggerEvaluation,
				triggerEvaluator,
				_triggerEventBuilder,
				_threadDataContainer,
				_vulnerabilityReporter,
				_exclusionManager,
				_stackTraceCache,
				vulnerabilityBuilder);
		}

		/// <summary>
		/// Every stored-XSS action shares _storedXssManager; the command setter, reader creation,
		/// column reads and column-name lookups each report to it through separate hooks.
		/// </summary>
		private IDataflowAction CreateStoredXssTriggerActionHandler(TriggerRule rule)
		{
			switch (rule.MethodSignature)
			{
			case "void System.Data.Common.DbCommand.set_CommandText(System.String)":
				// The setter wraps a complete default action, so the command text is still
				// evaluated as an ordinary trigger alongside the stored-XSS handling.
				return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);

			case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader()":
			case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader(System.Data.CommandBehavior)":
			case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Threading.CancellationToken)":
			case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior,System.Threading.CancellationToken)":
			case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync()":
			case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior)":
				// All six ExecuteReader and ExecuteReaderAsync overloads map to the same action
				// type.
				return new StoredXssReaderCreatedAction(_storedXssManager, _threadDataContainer);

			case "System.String System.Data.Common.DbDataReader.GetString(System.Int32)":
				// Only this action receives the rule, the event id provider and the snapshot
				// creator.
				return new StoredXssReaderReadAction(rule, _threadDataContainer, _eventIdProvider, _snapshotCreator, _storedXssManager);

			case "System.String System.Data.Common.DbDataReader.GetName(System.Int32)":
				return new StoredXssReaderGetColumnNameAction(_storedXssManager);
			}
			// A "stored-xss" rule whose signature is not listed throws instead of falling back, so
			// each newly hooked signature needs its own case here.
			throw new ArgumentOutOfRangeException(nameof(rule.MethodSignature), $"The method signature '{rule.MethodSignature}' is unknown.");
		}
	}
}
