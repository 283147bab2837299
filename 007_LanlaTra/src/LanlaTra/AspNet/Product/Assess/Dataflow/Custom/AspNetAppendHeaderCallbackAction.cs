/*
 * Handles calls to HttpResponse.AppendHeader(name, value) in the same way as the AddHeader
 * callback: each call is checked once for header injection and once for an unvalidated redirect.
 * Both checks are ComposableTriggerAction instances, built at construction time from the injected
 * services and then kept in readonly fields. Execute runs the header-injection check first and the
 * redirect check second, passing the one context through both by ref. Only the redirect check
 * filters on the header name. It goes through LocationHeaderTriggerEvaluator, which consults the
 * default evaluator only when the first argument is "location" compared without case.
 */
using System;
using DalteNo.Policy.Dataflow;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;
using PatternConnector = LanlaTra.Instrumentation.Policy.Dataflow.PatternConnector;
using LanlaTra.AspNet.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.AspNet.Product.Assess.Dataflow.Custom
{
	public class AspNetAppendHeaderCallbackAction : IDataflowAction
	{
		private readonly IDataflowAction _headerInjectionTriggerAction;
		/// <summary>
		/// Built by CreateUnvalidatedRedirectTriggerRule; never reassigned after construction.
		/// </summary>
		private readonly IDataflowAction _unvalidatedRedirectTriggerAction; 
		
		/// <summary>
		/// Name string for this callback; it equals the class name, as in the other header
		/// callbacks.
		/// </summary>
		public const string CallbackRuleName = "AspNetAppendHeaderCallbackAction";
		
		/// <summary>
		/// The DefaultTriggerEvaluator is shared: both rules end up using the same instance, one
		/// directly and one behind LocationHeaderTriggerEvaluator.
		/// </summary>
		public AspNetAppendHeaderCallbackAction(IThreadDataContainer threadDataContainer, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IStackTraceCache stackTraceCache,
			IVulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
		{
			_unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
				threadDataContainer,
				vulnerabilityReporter,
				exclusionManager,
				vulnerabilityBuilder,
				triggerEvaluator,
				triggerEventBuilder,
				stackTraceCache);

			_headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
				threadDataContainer,
				vulnerabilityReporter,
				exclusionManager,
				vulnerabilityBuilder,
				triggerEvaluator,
				triggerEventBuilder,
				stackTraceCache);
		}

		public void Execute(ref DataflowContext context)
		{
			// This same callback also supports header injection
			
			_headerInjectionTriggerAction.Execute(ref context);
			// Not skipped when the header-injection action returns, so one AppendHeader call can
			// be checked under both rules.
			_unvalidatedRedirectTriggerAction.Execute(ref context);
		}

		private static IDataflowAction CreateUnvalidatedRedirectTriggerRule(
			IThreadDataContainer threadDataContainer,
			IVulnerabilityReporter vulnerabilityReporter,
			IVulnerabilityExclusionManager exclusionManager,
			IVulnerabilityBuilder vulnerabilityBuilder,
			ITriggerEvaluator triggerEvaluator,
			ITriggerEventBuilder triggerEventBuilder,
			IStackTraceCache stackTraceCache)
		{
			// they're going to use HttpResponse.AppendHeader to add an unvalidated Location header
			// to force a redirect:
			//	public void AppendHeader(string name, string value);
			
			var callbackRuleSignature = "void System.Web.HttpResponse.AppendHeader(System.String,System.String)";
			
			// Only the method signature differs from the AddHeader version; there is likewise no
			// stack deny entry.
			var redirectRule = new TriggerRule("unvalidated-redirect",
				new CommonRuleDetails(callbackRuleSignature, true),
				new StackDenylist(null),
				OperationType.None);
			
			// if it's an object pattern, it's going to be arg2 (1-based)
			redirectRule.Parameters = new[]
			{
				TriggerRule.CreateObjectPattern("unvalidated-redirect", 2,
					true,
					new[] { EventTag.LimitedChars, EventTag.SafeRedirect },
					new[] { EventTag.Xss }),
			};

			// For AppendHeader("location", value), the evaluator sees two parameters and a
			// matching name, so the default evaluator decides. For AppendHeader("Cache-Control",
			// value), it returns false and this rule does not trigger. The null argument is left
			// unset here, as in the header-injection rule.
			return new ComposableTriggerAction(
				redirectRule,
				null,
				new LocationHeaderTriggerEvaluator(triggerEvaluator),
				triggerEventBuilder,
				threadDataContainer,
				vulnerabilityReporter,
				exclusionManager,
				stackTraceCache,
				vulnerabilityBuilder);
		}
		
		private static IDataflowAction CreateHeaderInjectionTriggerRule(
			IThreadDataContainer threadDataContainer,
			IVulnerabilityReporter vulnerabilityReporter,
			IVulnerabilityExclusionManager exclusionManager,
			IVulnerabilityBuilder vulnerabilityBuilder,
			ITriggerEvaluator triggerEvaluator,
			ITriggerEventBuilder triggerEventBuilder,
			IStackTraceCache stackTraceCache)
		{
			// This technically supports a "Header Injection" vuln, too.
			
			var callbackRuleSignature = "void System.Web.HttpResponse.AppendHeader(System.String,System.String)";

			// Built from the same signature as the redirect rule, so both rules fire on the same
			// call.
			var headerInjectionRule = new TriggerRule("header-injection",
				new CommonRuleDetails(callbackRuleSignature, true),
				new StackDenylist(null),
				OperationType.None);
			
			var eventTags = new[] { EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars };
			// Needed because there are two patterns below; the redirect rule has a single pattern
			// and does not set a connector.
			headerInjectionRule.Connector = PatternConnector.OrConnector;
			
			// Index 1 is the header name and index 2 is the value (1-based, as the redirect rule's
			// comment notes), so both the name and the value are checked.
			headerInjectionRule.Parameters = new[]
			{
				TriggerRule.CreateObjectPattern("header-injection", 1, true, eventTags, Array.Empty<EventTag>()),
				TriggerRule.CreateObjectPattern("header-injection", 2, true, eventTags, Array.Empty<EventTag>()),
			};

			// Takes the default evaluator with no wrapper, so any header name can trigger header
			// injection.
			var triggerAction = new ComposableTriggerAction(
				headerInjectionRule,
				null,
				triggerEvaluator,
				triggerEventBuilder,
				threadDataContainer,
				vulnerabilityReporter,
				exclusionManager,
				stackTraceCache,
				vulnerabilityBuilder);
			
			return triggerAction;
		}
	}
}
