/*
 * Maps each dataflow trigger rule from the policy to the IDataFlowAction that runs when its hooked
 * method is hit. Create dispatches on the rule name and method signature. Stored-xss rules get
 * reader and command actions that share the stored-XSS manager and the thread data container.
 * Cmd-injection rules go first to their own factory. Everything else is built by
 * CreateDefaultAction as a ComposableTriggerAction made of a precondition, an evaluator and a
 * vulnerability builder. When a rule has no evaluator, that path falls back to the shared
 * DoNothingAction.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.CallStack.Querying;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions;
using LanlaTra.Product.Assess.Reporting;
using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    public class TriggerActionFactory : ITriggerActionFactory
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        /// <summary>
        /// Used only for reflected-xss rules; every other default action gets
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
        /// The two builders are requested by concrete type, so the container can supply a distinct
        /// implementation to each of the two IVulnerabilityBuilder fields; all dependencies are
        /// stored as given, with no null checks.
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
            _triggerEvaluatorFactory = triggerEvaluatorFactory;
            _cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            _triggerEventBuilder = triggerEventBuilder;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _storedXssManager = storedXssManager;
        }
        
        /// <summary>
        /// Checks run in a fixed order: stored-xss by signature, then any rule on set_CommandText,
        /// then cmd-injection, then reflected-xss, then the default; names and signatures are
        /// compared as exact, case-sensitive strings.
        /// </summary>
        public IDataFlowAction Create(TriggerRule rule)
        {
            if (rule.Name == "stored-xss")
            {
                // Signatures must match the policy text exactly, including the generic Task<>
                // spelling and the comma with no space between parameters.
                switch (rule.MethodSignature)
                {
                    // reading the query result
                    // capture information after a command has been executed and a reader was returned
                    // (in such a case we want to keep on track everything related to this reader)
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader()":
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync()":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Threading.CancellationToken)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior,System.Threading.CancellationToken)":
                        // in case a data reader was created we mark it as a stored xss reader so keep on
                        // tracking further usages of the data reader (e.g., get string, get int)
                        return new StoredXssReaderCreatedAction(_storedXssManager, _threadDataContainer);
                    // Only the string-read action receives the rule, the event id provider and the
                    // snapshot creator; the other stored-xss actions get just the manager, plus
                    // the thread data container for reader creation.
                    case "System.String System.Data.Common.DbDataReader.GetString(System.Int32)":  // reading the string results
                        return new StoredXssReaderReadAction(rule, _threadDataContainer, _eventIdProvider, 
                            _snapshotCreator, _storedXssManager);
                    case "System.String System.Data.Common.DbDataReader.GetName(System.Int32)": // reading the row names
                        return new StoredXssReaderGetColumnNameAction(_storedXssManager);
                    case "void System.Data.Common.DbCommand.set_CommandText(System.String)": // setting the read query up
                        // The command-text action wraps the ordinary default action built for the
                        // same rule together with the stored-XSS manager.
                        return new StoredXssCommandSetAction(
                            CreateDefaultAction(rule),
                            _storedXssManager);
                    default:
                        // Any other signature under a stored-xss rule fails when the action is
                        // created, so the policy may list only these nine signatures for that
                        // rule.
                        throw new ArgumentOutOfRangeException("MethodSignature", $"The method signature '{rule.MethodSignature}' is unknown.");
                }
            }

            // setting the read query up
            if (rule.MethodSignature == "void System.Data.Common.DbCommand.set_CommandText(System.String)")
            {
                // Reached for any non-stored-xss rule on set_CommandText, whatever its name, so
                // such a rule skips the cmd-injection and reflected-xss branches below and always
                // uses the general vulnerability builder.
                return new StoredXssCommandSetAction(
                    CreateDefaultAction(rule),
                    _storedXssManager);
            }

            if (rule.Name == "cmd-injection")
            {
                // A null result means the cmd-injection factory has no special handler for this
                // rule; control then passes the reflected-xss check, which fails, and ends at the
                // default action.
                var action = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
                if (action != null)
                {
                    return action;
                }
            }

            if (rule.Name == "reflected-xss")
            {
                return CreateDefaultAction(rule, _xssVulnerabilityBuilder);
            }

            return CreateDefaultAction(rule);
        }

        /// <summary>
        /// Builds the generic trigger pipeline. Example: a reflected-xss rule whose evaluator
        /// factory returns the default evaluator yields a ComposableTriggerAction using
        /// _xssVulnerabilityBuilder, while a rule whose specialized evaluator factory returns null
        /// yields DoNothingAction.Shared, and no ComposableTriggerAction is built for it.
        /// </summary>
        private IDataFlowAction CreateDefaultAction(TriggerRule rule, IVulnerabilityBuilder builder = null)
        {
            // The precondition is created before the evaluator check, so the precondition factory
            // is called even when its result is then discarded.
            var precondition = _beforeTriggerEvaluationFactory.Create(rule);
            var evaluator = _triggerEvaluatorFactory.Create(rule);
            if (evaluator == null)
            {
                return DoNothingAction.Shared;
            }

            // A null builder argument selects the general vulnerability builder; every caller
            // except the reflected-xss branch passes null.
            var bldr = builder ?? _vulnerabilityBuilder;

            return new ComposableTriggerAction(
                rule,
                precondition,
                evaluator,
                _triggerEventBuilder,
                _threadDataContainer,
                _vulnerabilityReporter,
                _exclusionManager,
                _stackTraceCache,
                bldr);
        }
    }
}
