/*
 * Handles calls to HttpHeaderCollection.SetHeader(name, value, includeExisting), which take three
 * parameters, with the same two checks as the AddHeader and AppendHeader callbacks: header
 * injection on the name and the value, and an unvalidated redirect on the value when the name is
 * Location. The constructor builds both ComposableTriggerAction instances once. Execute runs them
 * in a fixed order, header injection and then redirect, against the same ref context. Unlike the
 * other two callbacks, both rules here carry a stack deny entry for
 * HttpResponse.UpdateNativeResponse. Every call that passes through that frame is therefore left
 * out of both checks.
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
	public class AspNetSetHeaderCallbackAction : IDataflowAction
	{
		/// <summary>
		/// Set in the constructor from CreateHeaderInjectionTriggerRule; it is readonly.
		/// </summary>
		private readonly IDataflowAction _headerInjectionTriggerAction;
		private readonly IDataflowAction _unvalidatedRedirectTriggerAction; 
		
		/// <summary>
		/// Name string for this callback; its value matches the class name.
		/// </summary>
		public const string CallbackRuleName = "AspNetSetHeaderCallbackAction";
		
		/// <summary>
		/// Passes the evaluator along as ITriggerEvaluator to both factories; only the redirect
		/// factory wraps it.
		/// </summary>
		public AspNetSetHeaderCallbackAction(IThreadDataContainer threadDataContainer, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IStackTraceCache stackTraceCache,
			IVulnerabilityBuilder vulnerabilityBuilder, DefaultTriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder)
		{
			// Each factory builds its own rule and deny list, so the construction order does not
			// matter.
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

		/// <summary>
		/// Runs both actions in sequence for every SetHeader call, with header injection first.
		/// </summary>
		public void Execute(ref DataflowContext context)
		{
			// This same callback also supports header injection
			
			_headerInjectionTriggerAction.Execute(ref context);
			// The redirect action gets the context as the header-injection action left it, because
			// the context is passed by ref.
			_unvalidatedRedirectTriggerAction.Execute(ref context);
		}

		/// <summary>
		/// Produces the redirect action; its only difference from the AddHeader and AppendHeader
		/// versions is the three-parameter signature and the deny entry.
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
			// they're going to use HttpHeaderCollection.SetHeader to add an unvalidated Location header
			// to force a redirect:
			//	void SetHeader(string name, string value, bool includeExisting);
			
			var callbackRuleSignature = "void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)";
			
			// (UpdateNativeResponse would be a duplicate that we need to exclude)
			var stackDenyEntries = new[] { new StackDenyEntry(null, "System.Web.HttpResponse.UpdateNativeResponse()") };
			
			// The deny list is what keeps the UpdateNativeResponse path out of this rule; the
			// header-injection rule needs its own copy of the same entry.
			var redirectRule = new TriggerRule("unvalidated-redirect",
				new CommonRuleDetails(callbackRuleSignature, true),
				new StackDenylist(stackDenyEntries),
				OperationType.None);
			
			// if it's an object pattern, it's going to be arg2 (1-based)
			redirectRule.Parameters = new[]
			{
				TriggerRule.CreateObjectPattern("unvalidated-redirect", 2,
					true,
					new[] { EventTag.LimitedChars, EventTag.SafeRedirect },
					new[] { EventTag.Xss }),
			};

			// SetHeader calls have three parameters, which LocationHeaderTriggerEvaluator accepts.
			// For SetHeader("Location", value, false), the name matches ignoring case, so the
			// default evaluator decides. For SetHeader("Set-Cookie", value, false), it returns
			// false.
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
		
		/// <summary>
		/// Builds the header-injection action for SetHeader; its two patterns cover the name and
		/// the value, and the third (Boolean) argument is not checked.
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
			// This technically supports a "Header Injection" vuln, too.
			
			var callbackRuleSignature = "void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)";
			
			// (UpdateNativeResponse would be a duplicate that we need to exclude)
			var stackDenyEntries = new[] { new StackDenyEntry(null, "System.Web.HttpResponse.UpdateNativeResponse()") };

			// Uses its own deny list; without the entry, the UpdateNativeResponse path would be
			// reported here even though the redirect rule excludes it.
			var headerInjectionRule = new TriggerRule("header-injection",
				new CommonRuleDetails(callbackRuleSignature, true),
				new StackDenylist(stackDenyEntries),
				OperationType.None);
			
			// The same three tags are used for both argument patterns, and the second tag set is
			// empty for each.
			var eventTags = new[] { EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars };
			// The OR connector joins the name and value patterns, so either one can satisfy the
			// rule.
			headerInjectionRule.Connector = PatternConnector.OrConnector;
			
			headerInjectionRule.Parameters = new[]
			{
				TriggerRule.CreateObjectPattern("header-injection", 1, true, eventTags, Array.Empty<EventTag>()),
				TriggerRule.CreateObjectPattern("header-injection", 2, true, eventTags, Array.Empty<EventTag>()),
			};

			// Unlike the redirect action, the evaluator is not wrapped, so no header name is
			// filtered out.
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
			
			// The result is stored in _headerInjectionTriggerAction and is run before the redirect
			// action in Execute.
			return triggerAction;
		}
	}
}
