/*
 * Turns a dataflow TriggerRule into the IDataFlowAction that runs when the rule's method is hit.
 * Create dispatches on the rule name and method signature. Stored-xss rules map to one of four
 * dedicated stored-xss actions. A DbCommand.set_CommandText rule under any other name is wrapped
 * in StoredXssCommandSetAction. Cmd-injection rules first try their own factory. Everything else
 * falls through to CreateDefaultAction, which asks the precondition and evaluator factories for
 * their parts and composes them into a ComposableTriggerAction, or returns DoNothingAction when no
 * evaluator exists. The same injected service instances are handed to every action built.
 */
namespace LanlaTra.Assess.DataFlow.Trigger
{
    using LanlaTra.Actions;
    using LanlaTra.Assess.DataFlow.Trigger.Builders;
    using LanlaTra.Assess.DataFlow.Trigger.CmdInjection;
    using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
    using LanlaTra.Assess.DataFlow.Trigger.StoredXss;
    using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;
    using LanlaTra.Assess.Reporting;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Http;
    using LanlaTra.Model.Trace;
    using LanlaTra.Policy.Dataflow;
    using LanlaTra.Sensors.DataFlow;
    using System;

    /// <summary>
    /// Constructs wrapped actions containing the relevant trigger action
    /// plus for example pre-condition logic.
    /// </summary>
    public class TriggerActionFactory
    {
        // services
        private readonly IRequestContext _requestContext;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IStackTraceCache _stackTraceCache;

        // builders
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        /// <summary>
        /// Only reflected-xss rules use this builder; every other default action gets
        /// _vulnerabilityBuilder.
        /// </summary>
        private readonly IVulnerabilityBuilder _xssVulnerabilityBuilder;
        private readonly IBeforeTriggerEvaluationFactory _beforeTriggerEvaluationFactory;
        private readonly ITriggerEvaluatorFactory _triggerEvaluatorFactory;
        private readonly ICmdInjectionTriggerActionFactory _cmdInjectionTriggerActionFactory;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _storedXssManager;

        /// <summary>
        /// The two builders are taken as concrete classes though stored as IVulnerabilityBuilder,
        /// so the two parameters have distinct types even though they share an interface.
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
            this._requestContext = requestContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _stackTraceCache = stackTraceCache;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _xssVulnerabilityBuilder = xssVulnerabilityBuilder;
            _triggerEvaluatorFactory = triggerEvaluatorFactory;
            _cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            _triggerEventBuilder = triggerEventBuilder;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _storedXssManager = storedXssManager;
        }

        /// <summary>
        /// Most trigger actions are expanded into series of three actions :
        /// - A 'BeforeTrigger' action (which contains "preconditions")
        /// - A 'Trigger' action (which contains taint input and sink detection logic)
        /// - An 'AfterTrigger' action (which checks if output was affected)
        ///
        /// See ComposableTriggerAction.cs for more information.
        ///
        /// Note: stored xss only has a single trigger with no subsequent trigger
        /// </summary>
        public IDataFlowAction Create(
            TriggerRule rule)
        {
            // Stored-xss rules never reach the generic path below: each supported signature gets
            // its own action, and an unknown signature throws instead of falling back.
            if (rule.Name == "stored-xss")
            {
                switch (rule.MethodSignature)
                {
                    // All six ExecuteReader and ExecuteReaderAsync overloads share one action, so
                    // it does not matter which overload the application calls when it opens a
                    // reader.
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader()":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync()":
                    case "System.Data.Common.DbDataReader System.Data.Common.DbCommand.ExecuteReader(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Threading.CancellationToken)":
                    case "System.Threading.Tasks.Task<System.Data.Common.DbDataReader> System.Data.Common.DbCommand.ExecuteReaderAsync(System.Data.CommandBehavior,System.Threading.CancellationToken)":
                        return new StoredXssReaderCreatedAction(_storedXssManager, _requestContext, _assessContext);

                    case "System.String System.Data.Common.DbDataReader.GetString(System.Int32)":
                        // Of the four stored-xss actions, only this one receives the rule and the
                        // snapshot creator.
                        return new StoredXssReaderReadAction(rule, _assessContext, _snapshotCreator, _storedXssManager);

                    case "System.String System.Data.Common.DbDataReader.GetName(System.Int32)":
                        return new StoredXssReaderGetColumnNameAction(_storedXssManager);

                    case "void System.Data.Common.DbCommand.set_CommandText(System.String)":
                        // Here the full default action is built and wrapped, so it runs alongside
                        // the stored-xss handling rather than being replaced by it.
                        return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);

                    // shouldn't get here; every supported stored xss signature has returned already.
                    default:
                        // The exception names MethodSignature as the bad argument and echoes the
                        // unmatched signature in its message.
                        throw new ArgumentOutOfRangeException("MethodSignature", $"The method signature '{rule.MethodSignature}' is unknown.");
                }
            }

            // commandtext is ignored by normal triggers; only used for stored xss
            if (rule.MethodSignature == "void System.Data.Common.DbCommand.set_CommandText(System.String)")
            {
                // Any rule on set_CommandText is wrapped here before the name checks below. For
                // example, a "cmd-injection" rule on this signature never reaches the
                // cmd-injection factory.
                return new StoredXssCommandSetAction(CreateDefaultAction(rule), _storedXssManager);
            }

            if (rule.Name == "cmd-injection")
            {
                // A null result falls through to the later checks and ends in CreateDefaultAction,
                // because "cmd-injection" is not "reflected-xss".
                var cmdAction = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
                if (cmdAction != null)
                {
                    return cmdAction;
                }
            }

            if (rule.Name == "reflected-xss")
            {
                // Reflected XSS keeps the normal before/trigger composition and differs only in
                // the builder that shapes the reported vulnerability.
                return CreateDefaultAction(rule, builder: _xssVulnerabilityBuilder);
            }

            return CreateDefaultAction(rule);
        }

        /// <summary>
        /// Sets up and returns the default trigger action.
        ///
        /// The rule is used to locate the specific evaluator.
        /// </summary>
        private IDataFlowAction CreateDefaultAction(
            TriggerRule rule,
            IVulnerabilityBuilder builder = null)
        {
            var beforeTriggerEvaluation = _beforeTriggerEvaluationFactory.Create(rule);

            var triggerEvaluator = _triggerEvaluatorFactory.Create(rule);
            // With no evaluator, the rule becomes a no-op action rather than an error. The
            // precondition built just above is then not used.
            if (triggerEvaluator == null)
            {
                return new DoNothingAction();
            }

            // A null builder means the caller wants the general builder, which is the case for
            // every call except the reflected-xss one.
            var vulnerabilityBuilder = builder ?? _vulnerabilityBuilder;

            return new ComposableTriggerAction(
                rule,
                beforeTriggerEvaluation,
                triggerEvaluator,
                _triggerEventBuilder,
                _requestContext,
                _vulnerabilityReporter,
                _exclusionManager,
                _stackTraceCache,
                vulnerabilityBuilder);
        }
    }
}
