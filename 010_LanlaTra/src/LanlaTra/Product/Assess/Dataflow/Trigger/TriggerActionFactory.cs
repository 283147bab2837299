/*
 * Turns one trigger rule into the dataflow action that runs when the hooked method is hit.
 * Stored-xss rules get one of four dedicated actions, picked by the exact method signature.
 * Cmd-injection rules first ask their own factory and fall back to the general path when it
 * returns null. All other rules get a ComposableTriggerAction built from a before-trigger check,
 * an evaluator and a vulnerability builder, with reflected-xss using the XSS builder. The services
 * handed in through the constructor are passed into every action built here.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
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
        /// Used only for reflected-xss rules; every other default action falls back to
        /// _vulnerabilityBuilder.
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
        /// Both builders are asked for as the concrete VulnerabilityBuilder and
        /// XssVulnerabilityBuilder types, so whatever wires this up must supply those exact
        /// classes, although they are stored as IVulnerabilityBuilder.
        /// </summary>
        public TriggerActionFactory(IThreadDataContainer threadDataContainer,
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

            _cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            _triggerEvaluatorFactory = triggerEvaluatorFactory;
            _triggerEventBuilder = triggerEventBuilder;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _storedXssManager = storedXssManager;
        }

        /// <summary>
        /// Rule names are compared with plain ==, so matching is exact and case-sensitive. The
        /// order matters: a stored-xss rule always returns or throws inside its own block, so it
        /// never reaches the later branches.
        /// </summary>
        public IDataflowAction Create(TriggerRule rule)
        {
            // special case for stored xss
            if (rule.Name == "stored-xss")
            {
                // Signatures must match character for character. The two-parameter
                // ExecuteReaderAsync case has no space after its comma, so a signature written as
                // "CommandBehavior, System.Threading.CancellationToken" would fall to default and
                // throw.
                switch (rule.MethodSignature)
                {
                    case "void System.Data.Common.DbCommand.set_CommandText(System.String)":
                        // Only the CommandText setter wraps a full default action, so it runs
                        // normal trigger evaluation as well as the stored-xss bookkeeping. The
                        // other three actions below build no default action.
                        return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader()":
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync()":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Threading.CancellationToken)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior,System.Threading.CancellationToken)":
                        // All six ExecuteReader overloads, sync and async, share this one
                        // reader-created action.
                        return new StoredXssReaderCreatedAction(_storedXssManager, _threadDataContainer);
                    case "System.String System.Data.Common.DbDataReader.GetString(System.Int32)":
                        return new StoredXssReaderReadAction(rule, _threadDataContainer, _eventIdProvider, _snapshotCreator, _storedXssManager);
                    case "System.String System.Data.Common.DbDataReader.GetName(System.Int32)":
                        return new StoredXssReaderGetColumnNameAction(_storedXssManager);
                    default:
                        // An unknown signature under a stored-xss rule makes creation fail. It
                        // does not fall back to a default action.
                        throw new ArgumentOutOfRangeException(nameof(rule.MethodSignature), $"The method signature '{rule.MethodSignature}' is unknown.");
                }
            }

            // special handling for cmd-injection that may require an additional action
            if (rule.Name == "cmd-injection")
            {
                // A null result means this rule needs no special handler. Control then goes on to
                // the final else branch, because the name is not reflected-xss.
                IDataflowAction triggerAction = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
                if (triggerAction != null)
                {
                    return triggerAction;
                }
            }

            if (rule.Name == "reflected-xss")
            {
                return CreateDefaultAction(rule, _xssVulnerabilityBuilder);
            }
            else
            {
                return CreateDefaultAction(rule);
            }
        }

        /// <summary>
        /// When builder is null, the general _vulnerabilityBuilder is used. Only Create passes a
        /// non-null builder, and only for reflected-xss.
        /// </summary>
        private IDataflowAction CreateDefaultAction(TriggerRule rule, IVulnerabilityBuilder builder = null)
        {
            // The before-trigger check is built before the evaluator is checked, so it is created
            // even when it is then thrown away by the early return below.
            IBeforeTriggerEvaluation beforeTriggerEvaluation = _beforeTriggerEvaluationFactory.Create(rule);
            ITriggerEvaluator triggerEvaluator = _triggerEvaluatorFactory.Create(rule);

            // If no evaluator comes back for the rule, the shared no-op action is returned.
            // Hitting the hooked method then does nothing for this rule.
            if (triggerEvaluator == null)
            {
                return DoNothingAction.Shared;
            }

            IVulnerabilityBuilder vulnerabilityBuilder = builder ?? _vulnerabilityBuilder;

            return new ComposableTriggerAction(rule,
                                               beforeTriggerEvaluation,
                                               triggerEvaluator,
                                               _triggerEventBuilder,
                                               _threadDataContainer,
                                               _vulnerabilityReporter,
                                               _exclusionManager,
                                               _stackTraceCache,
                                               vulnerabilityBuilder);
        }
    }
}
