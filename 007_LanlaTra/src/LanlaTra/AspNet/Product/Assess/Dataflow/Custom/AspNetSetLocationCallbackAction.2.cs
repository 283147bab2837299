/*
 * Checks assignments to System.Web.HttpResponse.RedirectLocation for header injection and
 * unvalidated redirect findings, with one single-argument trigger rule for each wrapped in a
 * ComposableTriggerAction. The constructor builds both actions once from a shared set of reporter,
 * exclusion manager, stack trace cache, builders, thread data container and evaluator. Execute
 * hands the same data flow context to the header injection action and then to the unvalidated
 * redirect action. Both rules check the setter's only argument, build their stack denylist from a
 * null list and pass the supplied evaluator straight through.
 */
namespace LanlaTra.AspNet.Product.Assess.DataFlow.Custom
{
    using Common.Policy.Dataflow;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.DataFlow;
    using LanlaTra.Product.Assess.DataFlow.Trigger;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
    using LanlaTra.Product.Assess.Reporting;

    /// <summary>
    /// An action that processes the data flow context stuff specific to ASP.Net applications.
    /// </summary>
    public class AspNetSetLocationCallbackAction : IDataFlowAction
    {
        // Trigger Actions
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        /// <summary>
        /// Both fields are set once in the constructor from new ComposableTriggerAction instances,
        /// so neither is null when Execute runs.
        /// </summary>
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        /// <summary>
        /// Literal name equal to this class name. It differs from the SetHeader action's constant,
        /// so the two callbacks carry distinct names.
        /// </summary>
        public const string CallbackRuleName = "AspNetSetLocationCallbackAction";

        /// <summary>
        /// Both helpers get the same dependency set, and the concrete DefaultTriggerEvaluator is
        /// handed on as ITriggerEvaluator. The redirect rule is built before the header injection
        /// rule, but that order has no effect on Execute.
        /// </summary>
        public AspNetSetLocationCallbackAction(IThreadDataContainer threadDataContainer,
                                               IVulnerabilityReporter vulnerabilityReporter,
                                               IVulnerabilityExclusionManager exclusionManager,
                                               IStackTraceCache stackTraceCache,
                                               IVulnerabilityBuilder vulnerabilityBuilder,
                                               DefaultTriggerEvaluator triggerEvaluator,
                                               ITriggerEventBuilder triggerEventBuilder)
        {
            // UnvalidatedRedirect
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(threadDataContainer,
                                                                                     vulnerabilityReporter,
                                                                                     exclusionManager,
                                                                                     vulnerabilityBuilder,
                                                                                     triggerEvaluator,
                                                                                     triggerEventBuilder,
                                                                                     stackTraceCache);

            // HeaderInjection
            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(threadDataContainer,
                                                                             vulnerabilityReporter,
                                                                             exclusionManager,
                                                                             vulnerabilityBuilder,
                                                                             triggerEvaluator,
                                                                             triggerEventBuilder,
                                                                             stackTraceCache);
        }

        /// <summary>
        /// The context goes by reference to both actions in turn, header injection first, so the
        /// redirect action sees the context as the first action left it. An exception from the
        /// first action skips the second.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        #region private : Helper Methods

        /// <summary>
        /// Builds the unvalidated redirect trigger for the setter's URL argument. Unlike the
        /// SetHeader version, it uses the supplied evaluator directly instead of a location header
        /// wrapper, and it lists no exclusions.
        /// </summary>
        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IThreadDataContainer threadDataContainer,
                                                                            IVulnerabilityReporter vulnerabilityReporter,
                                                                            IVulnerabilityExclusionManager exclusionManager,
                                                                            IVulnerabilityBuilder vulnerabilityBuilder,
                                                                            ITriggerEvaluator triggerEvaluator,
                                                                            ITriggerEventBuilder triggerEventBuilder,
                                                                            IStackTraceCache stackTraceCache)
        {
            // Runtime name of the RedirectLocation property setter, taking one String. The header
            // injection builder repeats this signature.
            const string TARGET_METHOD = "void System.Web.HttpResponse.set_RedirectLocation(System.String)";

            // The stack denylist is built from a null list, so this rule names no frames to deny,
            // unlike the SetHeader rules, which list HttpResponse.UpdateNativeResponse().
            var rule = new TriggerRule("unvalidated-redirect",
                                       new CommonRuleDetails(signature: TARGET_METHOD,
                                                             isStatic: true,
                                                             library: ""),
                                       triggerConfiguration: new StackDenylist(denylist: null))
            {
                Parameters =
                [

                    // Parameter 1: URL => returns true if any tag found
                    TriggerRule.CreateObjectPattern("unvalidated-redirect",
                                                    1,
                                                    true,
                                                    tags: [ EventTag.LimitedChars, EventTag.SafeRedirect ],
                                                    exclusions: [],
                                                    true)
                ]
            };

            // Create the trigger and return it
            return new ComposableTriggerAction(rule,
                                               sinkProperties: null,
                                               defaultTriggerEvaluator: triggerEvaluator,
                                               triggerEventBuilder,
                                               threadDataContainer,
                                               vulnerabilityReporter: vulnerabilityReporter,
                                               exclusionManager: exclusionManager,
                                               stackTraceCache: stackTraceCache,
                                               vulnerabilityBuilder);
        }

        /// <summary>
        /// Builds the header injection trigger with a single pattern on argument 1 and sets no
        /// connector. OperationType is left to the TriggerRule default, whereas the SetHeader
        /// version passes None.
        /// </summary>
        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IThreadDataContainer threadDataContainer,
                                                                        IVulnerabilityReporter vulnerabilityReporter,
                                                                        IVulnerabilityExclusionManager exclusionManager,
                                                                        IVulnerabilityBuilder vulnerabilityBuilder,
                                                                        ITriggerEvaluator triggerEvaluator,
                                                                        ITriggerEventBuilder triggerEventBuilder,
                                                                        IStackTraceCache stackTraceCache)
        {
            // Same setter signature as the unvalidated redirect rule, so both triggers attach to
            // one call.
            const string TARGET_METHOD = "void System.Web.HttpResponse.set_RedirectLocation(System.String)";
            // Shared by the rule and its pattern so both carry the same id.
            const string RULE_ID = "header-injection";

            // Checks argument 1 for UrlEncoded, LimitedChars and NoControlChars with no
            // exclusions. This is the same tag set that the SetHeader header injection rule
            // applies to each of its two arguments.
            var rule = new TriggerRule(RULE_ID,
                                       new CommonRuleDetails(signature: TARGET_METHOD,
                                                             isStatic: true,
                                                             library: ""),
                                       triggerConfiguration: new StackDenylist(denylist: null))
            {
                Parameters =
                [
                    TriggerRule.CreateObjectPattern(RULE_ID,
                                                    1,
                                                    runOutputCheck: true,
                                                    tags: [ EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars ],
                                                    exclusions: [],
                                                    false)
                ]
            };

            // Create the trigger and return it
            return new ComposableTriggerAction(rule,
                                               sinkProperties: null,
                                               defaultTriggerEvaluator: triggerEvaluator,
                                               triggerEventBuilder,
                                               threadDataContainer,
                                               vulnerabilityReporter: vulnerabilityReporter,
                                               exclusionManager: exclusionManager,
                                               stackTraceCache: stackTraceCache,
                                               vulnerabilityBuilder: vulnerabilityBuilder);
        }
        #endregion
    }
}
