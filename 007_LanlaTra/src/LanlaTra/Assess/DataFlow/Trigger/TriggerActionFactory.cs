/*
 * Turns each data flow trigger rule into the action that runs when the rule's method is hit.
 * Create checks the rule name and method signature in a fixed order. Stored XSS rules get reader
 * or command tracking actions, and the command text setter is wrapped for every rule. Command
 * injection may get a dedicated handler, and everything else goes through CreateDefaultAction.
 * That helper packs the rule's pre-evaluation step and evaluator, together with the shared
 * reporting services held since construction, into a ComposableTriggerAction, and picks the XSS
 * builder only for reflected XSS.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
    using Assess.Reporting;
    using Builders;
    using CmdInjection;
    using global::LanlaTra.Actions;
    using global::LanlaTra.Assess.DataFlow.Trigger.Preconditions;
    using global::LanlaTra.Assess.DataFlow.Trigger.StoredXss;
    using global::LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;
    using global::LanlaTra.Model.EventCapture;
    using global::LanlaTra.Model.Http;
    using global::LanlaTra.Model.Trace;
    using Policy.Dataflow;
    using Sensors;
    using System;
    using Sensors = LanlaTra.Sensors.DataFlow;


    public class TriggerActionFactory
    {
        private readonly IRequestContext _requestContext;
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
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        /// <summary>
        /// Passed to every stored XSS action built here, so the reader, column name and command
        /// text actions all receive the same manager instance.
        /// </summary>
        private readonly IStoredXssManager _storedXssManager;

        /// <summary>
        /// The two builder parameters are concrete classes rather than IVulnerabilityBuilder, so
        /// each field gets a specific implementation even though both are stored under the
        /// interface.
        /// </summary>
        public TriggerActionFactory(
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            VulnerabilityBuilder vulnerabilityBuilder,
            XssVulnerabilityBuilder xssVulnerabilityBuilder,
            ITriggerEvaluatorFactory triggerEvaluatorFactory,
            ICmdInjectionTriggerActionFactory cmdInjectionTriggerActionFactory,
            IBeforeTriggerEvaluationFactory beforeTriggerEvaluationFactory,
            ITriggerEventBuilder triggerEventBuilder,
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator,
            IStoredXssManager storedXssManager)
        {
            _requestContext = requestContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _stackTraceCache = stackTraceCache;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _xssVulnerabilityBuilder = xssVulnerabilityBuilder;
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            _triggerEvaluatorFactory = triggerEvaluatorFactory;
            _cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
            _triggerEventBuilder = triggerEventBuilder;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _storedXssManager = storedXssManager;
        }

        /// <summary>
        /// The stored-xss name check comes first, so a stored-xss rule on the command text setter
        /// is matched inside its switch and not by the general setter check below. Every path
        /// returns a new object or a non-null handler, so Create never returns null.
        /// </summary>
        public Sensors.IDataFlowAction Create(TriggerRule rule)
        {
            // Create stored xss actions
            if (rule.Name == "stored-xss")
            {
                // Signatures must match exactly as strings, including spacing such as the comma
                // with no space in the three-argument ExecuteReaderAsync overload.
                switch (rule.MethodSignature)
                {
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader()":
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync()":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior,System.Threading.CancellationToken)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Threading.CancellationToken)":
                        // All six ExecuteReader and ExecuteReaderAsync overloads share one action
                        // type, which, unlike the GetString action, is not given the rule.
                        return new StoredXssReaderCreatedAction(_storedXssManager, _requestContext, _assessContext);
                    case "System.String System.Data.Common.DbDataReader.GetString(System.Int32)":
                        return new StoredXssReaderReadAction(rule, _assessContext, _snapshotCreator, _storedXssManager);
                    case "System.String System.Data.Common.DbDataReader.GetName(System.Int32)":
                        return new StoredXssReaderGetColumnNameAction(_storedXssManager);
                    case "void System.Data.Common.DbCommand.set_CommandText(System.String)":
                        return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);
                    default:
                        // A stored-xss rule on any other method is a configuration error and gets
                        // no default action; the exception's parameter name is reported as
                        // MethodSignature.
                        throw new ArgumentOutOfRangeException("MethodSignature", "The method signature '"+rule.MethodSignature+"' is unknown.");
                }
            }

            // Wrap the command text setter so stored xss can track the command
            if (rule.MethodSignature == "void System.Data.Common.DbCommand.set_CommandText(System.String)")
            {
                // This check runs after the stored-xss block and before any other name check. The
                // command text setter therefore gets wrapped for every other rule too, and the
                // wrapped default action still runs that rule's normal evaluation.
                return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);
            }

            // Create command injection action
            if (rule.Name == "cmd-injection")
            {
                // If the command injection factory returns null for this rule, control passes the
                // reflected-xss check, which cannot match this name, and reaches the default
                // action.
                var adv = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
                if (adv != null)
                {
                    return adv;
                }
            }

            // Create reflected xss action
            if (rule.Name == "reflected-xss")
            {
                // Same default path, but the reported vulnerability is built by the XSS builder
                // and not by the general one.
                return CreateDefaultAction(rule, _xssVulnerabilityBuilder);
            }

            // Fallback on default creation of action
            return CreateDefaultAction(rule);
        }
        /// <summary>
        /// The builder argument is optional, and null selects _vulnerabilityBuilder. For example, a
        /// cmd-injection rule without a dedicated handler arrives here with builder null and uses
        /// the general builder.
        /// </summary>
        private Sensors.IDataFlowAction CreateDefaultAction(TriggerRule rule, IVulnerabilityBuilder builder = null)
        {
            // The pre-evaluation step is created before the evaluator check, so it is built even
            // when the result is then discarded.
            var beforeEvaluation = _beforeTriggerEvaluationFactory.Create(rule);
            var evaluator = _triggerEvaluatorFactory.Create(rule);

            // A rule with no evaluator still yields an action object, a no-op, so callers get an
            // action and not null.
            if (evaluator == null)
            {
                return new DoNothingAction();
            }

            builder = builder ?? _vulnerabilityBuilder;

            return new ComposableTriggerAction(
                                                rule,
                                                beforeEvaluation,
                                                evaluator,
                                                _triggerEventBuilder,
                                                _requestContext,
                                                _vulnerabilityReporter,
                                                _exclusionManager,
                                                _stackTraceCache,
                                                builder);
        }
    }
}
