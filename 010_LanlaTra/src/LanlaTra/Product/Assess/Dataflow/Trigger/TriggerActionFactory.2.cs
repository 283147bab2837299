/*
 * Chooses the data-flow action that runs when an instrumented trigger method fires, based on a
 * policy rule's name and method signature. Stored-XSS rules are split by signature into command,
 * reader-creation, value-read and column-name actions that all share one stored-XSS manager. Other
 * rules pass through command-text, command-injection and reflected-XSS checks before ending at a
 * composable action. CreateDefaultAction builds that composable action from a pre-evaluation step,
 * a rule-specific evaluator and a vulnerability builder, and returns a shared no-op action when no
 * evaluator exists.
 */
#nullable enable 

using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Creates trigger action.
    /// </summary>
    public class TriggerActionFactory : ITriggerActionFactory
    {
        /// <summary>
        /// Stores each collaborator for reuse across every Create call; no argument is checked for
        /// null here, so a missing dependency would only show up later, when a rule path uses it.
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
            _beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            _triggerEvaluatorFactory = triggerEvaluatorFactory;
            _cmdInjectionTriggerActionFactory = cmdInjectionTriggerActionFactory;
            _triggerEventBuilder = triggerEventBuilder;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _storedXssManager = storedXssManager;
        }

        /// <summary>
        /// Creates action to be triggered
        /// </summary>
        /// <param name="rule">Ipa rule to act on</param>
        /// <returns>trigger action</returns>
        public IDataFlowAction Create(TriggerRule rule)
        {
            // Stored-XSS rules are dispatched purely on the method signature and never reach the
            // later checks, so each signature must match one of the listed cases exactly or the
            // switch throws.
            if (rule.Name == Build.RuleNames.StoredXss)
            {
                string methodSignature = rule.MethodSignature;
                // The record-count getter and command-text setter receive the action from
                // CreateDefaultAction as well as the manager, while the six ExecuteReader
                // signatures all map to the same reader-created action. GetValue and GetValues
                // share the read action, which alone also takes the rule, event ids and snapshots.
                // An unlisted signature throws ArgumentOutOfRangeException whose parameter name is
                // "MethodSignature", because nameof yields only the final member name.
                return methodSignature switch
                {
                    Build.MethodSignatures.DataReader.RecordsAffectedGetter => new StoredXssCommandSetAction(CreateDefaultAction(rule),
                                                                                                             _storedXssManager),
                    Build.MethodSignatures.DbCommand.CommandTextSetter => new StoredXssCommandSetAction(CreateDefaultAction(rule),
                                                                                                        _storedXssManager),
                    Build.MethodSignatures.DataReader.ExecuteReader => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                        _threadDataContainer),

                    Build.MethodSignatures.DataReader.ExecuteReaderWithBehavior => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                                    _threadDataContainer),

                    Build.MethodSignatures.DataReader.ExecuteReaderAsync => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                             _threadDataContainer),

                    Build.MethodSignatures.DataReader.ExecuteReaderWithBehaviorAsync => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                                         _threadDataContainer),

                    Build.MethodSignatures.DataReader.ExecuteReaderAsyncCt => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                               _threadDataContainer),

                    Build.MethodSignatures.DataReader.ExecuteReaderWithBehaviorAsyncCt => new StoredXssReaderCreatedAction(_storedXssManager,
                                                                                                                           _threadDataContainer),

                    Build.MethodSignatures.DataReader.GetValue => new StoredXssReaderReadAction(rule,
                                                                                                _threadDataContainer,
                                                                                                _eventIdProvider,
                                                                                                _snapshotCreator,
                                                                                                _storedXssManager),
                    Build.MethodSignatures.DataReader.GetValues => new StoredXssReaderReadAction(rule,
                                                                                                 _threadDataContainer,
                                                                                                 _eventIdProvider,
                                                                                                 _snapshotCreator,
                                                                                                 _storedXssManager),
                    Build.MethodSignatures.DataReader.GetName => new StoredXssReaderGetColumnNameAction(_storedXssManager),
                    _ => throw new ArgumentOutOfRangeException(nameof(rule.MethodSignature),
                                                               $"The method signature '{rule.MethodSignature}' is unknown.")
                };
            }

            // Any non-stored-XSS rule bound to the command-text setter is also wrapped in the
            // stored-XSS command action, so command text reaches the stored-XSS manager whatever
            // rule instruments it. This check precedes the command-injection and reflected-XSS
            // branches, so such a rule always gets the general builder; a reflected-XSS rule on
            // that setter, for example, would not receive the XSS builder.
            if (rule.MethodSignature == Build.MethodSignatures.DbCommand.CommandTextSetter)
            {
                return new StoredXssCommandSetAction(CreateDefaultAction(rule),
                                                     _storedXssManager);
            }

            if (rule.Name == Build.RuleNames.CmdInjection)
            {
                // The command-injection factory can decline a rule by returning null, in which
                // case execution continues to the remaining checks rather than passing null back
                // to the caller.
                var cmdInjectionTriggerActionHandler = _cmdInjectionTriggerActionFactory.CreateTriggerActionHandler(rule);
                if (cmdInjectionTriggerActionHandler != null)
                {
                    return cmdInjectionTriggerActionHandler;
                }
            }

            if (rule.Name == Build.RuleNames.ReflectedXss)
            {
                // Reflected-XSS findings are built with the XSS-specific builder, while every
                // other rule reaching the end gets the general builder through the null default.
                return CreateDefaultAction(rule,
                                           builder: _xssVulnerabilityBuilder);
            }

            // Fallback for every rule not handled above, including command-injection rules whose
            // handler came back null.
            return CreateDefaultAction(rule);
        }

        /// <summary>
        /// Combines a pre-evaluation step and an evaluator created for the rule with the shared
        /// event, thread-data, reporting, exclusion and stack-trace collaborators. The builder
        /// parameter lets a caller substitute the vulnerability builder, and null selects the
        /// general one.
        /// </summary>
        private IDataFlowAction CreateDefaultAction(TriggerRule rule,
                                                    IVulnerabilityBuilder? builder = null)
        {
            // Created before the evaluator check, so the pre-evaluation factory is consulted for
            // every rule even when its result is then discarded.
            var beforeTriggerEvaluation = _beforeTriggerEvaluationFactory.Create(rule);
            var triggerEvaluator = _triggerEvaluatorFactory.Create(rule);
            // Without an evaluator there is nothing to evaluate, so the shared no-op instance is
            // returned instead of a new composable action. Callers that wrap this result, such as
            // the stored-XSS command action, then wrap the no-op.
            if (triggerEvaluator == null)
            {
                return DoNothingAction.Shared;
            }

            var vulnerabilityBuilder = builder ?? _vulnerabilityBuilder;
            var action = new ComposableTriggerAction(rule,
                                                     beforeTriggerEvaluation,
                                                     triggerEvaluator,
                                                     _triggerEventBuilder,
                                                     _threadDataContainer,
                                                     _vulnerabilityReporter,
                                                     _exclusionManager,
                                                     _stackTraceCache,
                                                     vulnerabilityBuilder);
            return action;
        }

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IStackTraceCache _stackTraceCache;
        /// <summary>
        /// Declared as the interface so either concrete builder can be passed to
        /// ComposableTriggerAction through the same parameter.
        /// </summary>
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly IVulnerabilityBuilder _xssVulnerabilityBuilder;
        private readonly IBeforeTriggerEvaluationFactory _beforeTriggerEvaluationFactory;
        private readonly ITriggerEvaluatorFactory _triggerEvaluatorFactory;
        private readonly ICmdInjectionTriggerActionFactory _cmdInjectionTriggerActionFactory;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        /// <summary>
        /// Used here only by the stored-XSS read action, together with the snapshot creator.
        /// </summary>
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        /// <summary>
        /// One manager instance is handed to every stored-XSS action this factory creates, so
        /// command, reader and read actions all work through the same object.
        /// </summary>
        private readonly IStoredXssManager _storedXssManager;
    }
}
