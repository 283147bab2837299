/*
 * Checks calls to System.Web.HttpHeaderCollection.SetHeader(String,String,Boolean) for header
 * injection and unvalidated redirect findings, with one trigger rule for each wrapped in a
 * ComposableTriggerAction. The constructor builds both actions once from the same reporter,
 * exclusion manager, stack trace cache, builders, thread data container and evaluator. Execute
 * hands the same data flow context to the header injection action and then to the unvalidated
 * redirect action. Both rules use the same signature and the same stack denylist entry. They
 * differ in which arguments they check, which tags they look for and which evaluator they use.
 */
namespace LanlaTra.AspNet.Product.Assess.DataFlow.Custom
{
    using Common.Policy.Dataflow;
    using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
    using LanlaTra.AspNet.Product.Assess.DataFlow.Trigger.UnvalidatedRedirect;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.DataFlow;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.DataFlow.Trigger;
    using LanlaTra.Product.Assess.Reporting;

    /// <summary>
    /// An action that processes the data flow context stuff specific to ASP.Net applications.
    /// </summary>
    public class AspNetSetHeaderCallbackAction : IDataFlowAction
    {
        // Trigger Actions
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        /// <summary>
        /// Both fields are set once in the constructor from new ComposableTriggerAction instances,
        /// so neither is null when Execute runs.
        /// </summary>
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        /// <summary>
        /// Public constant that holds the callback name as a literal string equal to the class
        /// name.
        /// </summary>
        public const string CallbackRuleName = "AspNetSetHeaderCallbackAction";

        /// <summary>
        /// Takes the concrete DefaultTriggerEvaluator but passes it on as ITriggerEvaluator. The
        /// redirect rule is built first, yet Execute runs header injection first, so the order of
        /// construction has no bearing on the order of evaluation.
        /// </summary>
        public AspNetSetHeaderCallbackAction(IThreadDataContainer threadDataContainer,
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
        /// The context goes by reference to both actions, so the unvalidated redirect action
        /// receives the context as the header injection action left it. If the first action throws,
        /// the second does not run.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        #region private : Helper Methods

        /// <summary>
        /// Builds the unvalidated redirect trigger for the header value argument. Unlike the header
        /// injection trigger, it wraps the supplied evaluator in a LocationHeaderTriggerEvaluator,
        /// so evaluation for this rule goes through that wrapper rather than straight to the
        /// default evaluator.
        /// </summary>
        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IThreadDataContainer threadDataContainer,
                                                                            IVulnerabilityReporter vulnerabilityReporter,
                                                                            IVulnerabilityExclusionManager exclusionManager,
                                                                            IVulnerabilityBuilder vulnerabilityBuilder,
                                                                            ITriggerEvaluator triggerEvaluator,
                                                                            ITriggerEventBuilder triggerEventBuilder,
                                                                            IStackTraceCache stackTraceCache)
        {
            // The header injection builder repeats this same signature string, so both rules
            // target SetHeader's three-argument overload.
            const string TARGET_METHOD = "void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)";
            // Only argument 2 is checked, with LimitedChars and SafeRedirect as tags and Xss as
            // the single exclusion. The stack denylist names
            // System.Web.HttpResponse.UpdateNativeResponse() as a frame to deny for this trigger.
            var rule = new TriggerRule("unvalidated-redirect",
                                       new CommonRuleDetails(signature: TARGET_METHOD,
                                           isStatic: true,
                                           library: ""),
                                       triggerConfiguration: new StackDenylist(denylist: [ "System.Web.HttpResponse.UpdateNativeResponse()" ]))
            {
                Parameters = [

                    // Parameter 2: header value (URL) => returns true if any tag found
                    TriggerRule.CreateObjectPattern("unvalidated-redirect",
                                                    2,
                                                    true,
                                                    tags: [ EventTag.LimitedChars, EventTag.SafeRedirect ],
                                                    exclusions: [ EventTag.Xss ],
                                                    true)
                ]
            };

            // Create the trigger and return it
            return new ComposableTriggerAction(rule,
                                               sinkProperties: null,
                                               defaultTriggerEvaluator: new LocationHeaderTriggerEvaluator(triggerEvaluator),
                                               triggerEventBuilder,
                                               threadDataContainer,
                                               vulnerabilityReporter: vulnerabilityReporter,
                                               exclusionManager: exclusionManager,
                                               stackTraceCache: stackTraceCache,
                                               vulnerabilityBuilder: vulnerabilityBuilder);
        }

        /// <summary>
        /// Builds the header injection trigger, which checks both string arguments of SetHeader and
        /// uses the supplied evaluator directly, with no wrapper.
        /// </summary>
        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IThreadDataContainer threadDataContainer,
                                                                        IVulnerabilityReporter vulnerabilityReporter,
                                                                        IVulnerabilityExclusionManager exclusionManager,
                                                                        IVulnerabilityBuilder vulnerabilityBuilder,
                                                                        ITriggerEvaluator triggerEvaluator,
                                                                        ITriggerEventBuilder triggerEventBuilder,
                                                                        IStackTraceCache stackTraceCache)
        {
            // Same signature as the unvalidated redirect rule, so both triggers attach to the same
            // call.
            const string TARGET_METHOD = "void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)";
            // Kept in one constant so the rule and both of its patterns carry the same id.
            const string RULE_ID = "header-injection";

            // Passes OperationType.None explicitly, whereas the unvalidated redirect rule leaves
            // it to the constructor default. The OR connector combines the results for argument 1
            // and argument 2. Both patterns look for UrlEncoded, LimitedChars and NoControlChars,
            // with no exclusions and the same flags, and they use the same stack denylist entry as
            // the redirect rule.
            var rule = new TriggerRule(RULE_ID,
                                       new CommonRuleDetails(signature: TARGET_METHOD,
                                           isStatic: true,
                                           library: ""),
                                       triggerConfiguration: new StackDenylist(denylist: [ "System.Web.HttpResponse.UpdateNativeResponse()" ]),
                                       operationType: OperationType.None)
            {
                Connector = PatternConnector.OrConnector,
                Parameters =
                [
                    TriggerRule.CreateObjectPattern(RULE_ID,
                                                    1,
                                                    true,
                                                    tags: [ EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars ],
                                                    exclusions: [],
                                                    false),
                    TriggerRule.CreateObjectPattern(RULE_ID,
                                                    2,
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
