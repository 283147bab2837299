/*
 * Watches tracked strings that reach HttpResponse's RedirectLocation setter and checks them
 * against two rules, header-injection and unvalidated-redirect. The constructor builds one
 * ComposableTriggerAction per rule from the same dependencies. Execute hands the dataflow context
 * to both in a fixed order. Each rule is a TriggerRule on the setter's signature with a single
 * parameter pattern, so the two differ only in name, tag list and the startsWithTaint flag.
 */
namespace LanlaTra.AspNet.Product.Assess.Dataflow.Custom
{
    using System;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.Dataflow;
    using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
    using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Trigger;
    using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
    using LanlaTra.Product.Assess.Reporting;
    using LanlaTra.AspNet.Framework;

    /// <summary>
    /// Implements a special AfterMethodCallback for System.Web.HttpResponse#setRedirectLocation.<br />
    /// AfterMethodCallbacks are invoked whenever the instrumented method returns,
    ///  regardless of its returned value, or thrown Exception.<br /><br />
    /// Implements an interceptor for "unvalidated-redirect" and "header-injection" in AspNet.<br />
    /// It's setup like this because the AFTER method callback for setRedirectLocation handles these two cases.
    /// </summary>
    public class AspNetSetLocationCallbackAction : IDataflowAction
    {
        /// <summary>
        /// Public name for this callback, distinct from the two rule names used inside it.
        /// </summary>
        public const string CallbackRuleName = "AspNetSetLocationCallbackAction";

        /// <summary>
        /// Built from the unvalidated-redirect rule and run second in Execute.
        /// </summary>
        private readonly IDataflowAction _unvalidatedRedirectTriggerAction;

        private readonly IDataflowAction _headerInjectionTriggerAction;

        public AspNetSetLocationCallbackAction(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager, 
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            // Both triggers are built once per instance and reused on every Execute;
            // DefaultTriggerEvaluator is passed on through the ITriggerEvaluator parameter.
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                vulnerabilityBuilder,
                triggerEvaluator,
                triggerEventBuilder,
                stackTraceCache
            );

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                vulnerabilityBuilder,
                triggerEvaluator,
                triggerEventBuilder,
                stackTraceCache
            );
        }
        
        /// <summary>
        /// Nothing between the two calls inspects the first result, so both run whenever the first
        /// one returns.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // Header-injection is evaluated first. Because the context is passed by ref, the
            // redirect trigger sees the same variable, including any change the first action makes
            // to it.
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        /// <summary>
        /// Builds a trigger that fires when an untrusted string reaches the
        /// RedirectLocation setter without the redirect-safety tags.
        /// </summary>
        private static IDataflowAction CreateUnvalidatedRedirectTriggerRule(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IStackTraceCache stackTraceCache) 
        {

            // Used as both the pattern name and the rule name.
            const string ruleName = "unvalidated-redirect";
            // Index 1 selects the string passed to the setter. The value counts as safe if it
            // carries any listed tag, and no tag is required.
            var parameter = TriggerRule.CreateObjectPattern(
                ruleName,
                parameterIndex: 1,
                requiresTracked: true,
                disallowedTags: new[] { EventTag.LimitedChars, EventTag.SafeRedirect },
                requiredTags: Array.Empty<EventTag>(),
                startsWithTaint: true
            );

            // Both rules in this class use the same signature, scope, stack denylist and operation
            // type, so only the parameter pattern tells them apart.
            var rule = new TriggerRule(
                ruleName,
                new CommonRuleDetails(
                    sig: "void System.Web.HttpResponse.set_RedirectLocation(System.String)",
                    isScoped: true
                ),
                new StackDenylist(null),
                OperationType.None
            )
            {
                Parameters = new[] { parameter }
            };

            // Passes null for beforeTriggerEvaluationCondition and forwards the dependencies
            // shared from the constructor.
            return new ComposableTriggerAction(
                rule,
                beforeTriggerEvaluationCondition: null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                stackTraceCache,
                vulnerabilityBuilder
            );
        }

        /// <summary>
        /// Builds a trigger on the same setter that flags values lacking the encoding or
        /// control-character tags.
        /// </summary>
        private static IDataflowAction CreateHeaderInjectionTriggerRule(
            IThreadDataContainer threadDataContainer,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IStackTraceCache stackTraceCache)
        {
            const string ruleName = "header-injection";
            // LimitedChars is on both lists, but UrlEncoded and NoControlChars appear only here
            // and SafeRedirect only in the redirect pattern. Read the way the redirect rule's
            // comment reads its list, a tracked value tagged only SafeRedirect is safe for that
            // rule yet still open to this one. startsWithTaint is false here and true there.
            var parameter = TriggerRule.CreateObjectPattern(
                ruleName,
                parameterIndex: 1,
                requiresTracked: true,
                disallowedTags: new[] { EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars },
                requiredTags: Array.Empty<EventTag>(),
                startsWithTaint: false
            );

            // Identical to the redirect rule apart from ruleName.
            var rule = new TriggerRule(
                ruleName,
                new CommonRuleDetails(
                    sig: "void System.Web.HttpResponse.set_RedirectLocation(System.String)",
                    isScoped: true
                ),
                new StackDenylist(null),
                OperationType.None
            )
            {
                Parameters = new[] { parameter }
            };

            // Built the same way as the redirect action, with null for the before-evaluation
            // condition.
            return new ComposableTriggerAction(
                rule,
                beforeTriggerEvaluationCondition: null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                stackTraceCache,
                vulnerabilityBuilder
            );
        }
    }
}
