using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.AspNet.Product.Assess.DataFlow.Trigger.UnvalidatedRedirect;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.AspNet.Product.Assess.DataFlow.Custom
{
    /// <summary>
    /// Same logic as the AddHeader callback, but for HttpResponse.AppendHeader; changes to one
    /// should be mirrored in the other.
    /// </summary>
    public class AspNetAppendHeaderCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "AspNetAppendHeaderCallbackAction";

        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        private readonly IDataFlowAction _headerInjectionTriggerAction;

        public AspNetAppendHeaderCallbackAction(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager, 
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(threadDataContainer, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
        }

        public void Execute(ref Instrumentation.DataFlowContext context)
        {
            // Header injection runs first, then the redirect rule; each reports on its own.
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }
        
        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter, 
            IVulnerabilityExclusionManager exclusionManager, 
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator, 
            ITriggerEventBuilder triggerEventBuilder, 
            IStackTraceCache stackTraceCache)
        {
            var rule = new TriggerRule("unvalidated-redirect",
                new CommonRuleDetails(
                    "void System.Web.HttpResponse.AppendHeader(System.String,System.String)"),
                new StackDenylist(null), OperationType.None);

            var @params = new List<ObjectPattern>();
            
            // No need to process the first param (Name) as it is fixed to "Location"
            // which will be checked by the trigger evaluator
            
            // We don't care if the value is tainted but it must have these tags otherwise
            // there is no conditions where the vulnerability exists
            @params.Add(
                TriggerRule.CreateObjectPattern("unvalidated-redirect", 2, true, 
                new[]
                {
                    EventTag.LimitedChars,
                    EventTag.SafeRedirect
                }, 
                new []
                {
                    EventTag.Xss
                }, true)
            );
            
            rule.Parameters = @params.ToArray();

            // The Location check happens in the evaluator, so the value is the only parameter
            // pattern.
            return new ComposableTriggerAction(rule, null, new LocationHeaderTriggerEvaluator(triggerEvaluator),
                triggerEventBuilder, threadDataContainer, vulnerabilityReporter, exclusionManager, stackTraceCache,
                vulnerabilityBuilder);
        }
        
        private static IDataFlowAction CreateHeaderInjectionTriggerRule(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter, 
            IVulnerabilityExclusionManager exclusionManager, 
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator, 
            ITriggerEventBuilder triggerEventBuilder, 
            IStackTraceCache stackTraceCache)
        {
            var rule = new TriggerRule("header-injection",
                new CommonRuleDetails(
                    "void System.Web.HttpResponse.AppendHeader(System.String,System.String)"),
                new StackDenylist(null), OperationType.None);

            // The name and the value share this tag set.
            var allTags = new[]
            {
                EventTag.UrlEncoded,
                EventTag.LimitedChars,
                EventTag.NoControlChars
            };
            
            var @params = new List<ObjectPattern>();
            
            // Both name and value must be validated by the sdk due to the possibility
            // of an invalid name causing problems, and the value to enable CRLF injection
            @params.Add(TriggerRule.CreateObjectPattern("header-injection", 1, true, allTags, Array.Empty<EventTag>(), false));
            @params.Add(TriggerRule.CreateObjectPattern("header-injection", 2, true, allTags, Array.Empty<EventTag>(), false));
            
            // We connect with an or connector otherwise it would be necessary to specify all
            // combinations of all allTags for each parameter to avoid accidentally triggering
            // the vulnerability on valid params which are still tainted
            rule.Connector = PatternConnector.OrConnector;
            
            rule.Parameters = @params.ToArray();

            return new ComposableTriggerAction(rule, null, triggerEvaluator,
                triggerEventBuilder, threadDataContainer, vulnerabilityReporter, exclusionManager, stackTraceCache,
                vulnerabilityBuilder);
        }
    }
}
