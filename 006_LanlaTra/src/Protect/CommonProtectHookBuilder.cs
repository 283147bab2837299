/*
 * Maps each protect rule in the policy, by its name, to a handler object that runs on entry to a
 * hooked method or after it returns. The constructor picks the configured rule instances out of
 * the injected array by concrete type. It keeps them, along with the SQL semantic processor and
 * the stack trace services, so each call to the two lookup methods can build a fresh handler wired
 * to them. Names it does not recognize yield null, which lets a caller try another builder.
 */
using DalteNo.Policy;
using DalteNo.Policy.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Deserialization;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.Xxe;
using LanlaTra.Model.Trace;
using System.Linq;

namespace LanlaTra.Protect
{
	public class CommonProtectHookBuilder : IProtectHookBuilder
	{
		private readonly CmdInjectionInputTracingProtectRule _cmdInjectionRule;
		private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
		private readonly SqlInjectionInputTracingProtectRule _sqlInjectionRule;
		private readonly ISqlSemanticRulesProcessor _sqlSemanticRules;
		private readonly UntrustedDeserializationProtectRule _untrustedDeserializationRule;
		private readonly XXEProtectRule _xxeProtectRule;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly CmdInjectionSemanticChainedCommandsProtectRule _cmdInjectionSemanticChainedCommandsRule;
		private readonly CmdInjectionSemanticDangerousPathsProtectRule _cmdInjectionSemanticDangerousPathsRule;
		private readonly CmdInjectionCommandBackdoorsProtectRule _cmdInjectionCommandBackdoorsRule;
		private readonly PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSecurityBypassRule;

		public CommonProtectHookBuilder(ISqlSemanticRulesProcessor sqlSemanticRules,
			IConfigurableProtectRule[] protectRules, IStackTraceProvider stackTraceProvider, IStackTraceCache stackTraceCache)
		{
			// SingleOrDefault leaves a field null when the array holds no rule of that type and
			// throws when it holds more than one, so at most one instance per type is allowed.
			_cmdInjectionRule = protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault();
			_cmdInjectionSemanticChainedCommandsRule = protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault();
			_cmdInjectionSemanticDangerousPathsRule = protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault();
			_cmdInjectionCommandBackdoorsRule = protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault();
			_pathTraversalRule = protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault();
			_pathTraversalSecurityBypassRule = protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault();
			_sqlInjectionRule = protectRules.OfType<SqlInjectionInputTracingProtectRule>().SingleOrDefault();
			_sqlSemanticRules = sqlSemanticRules;
			_untrustedDeserializationRule = protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault();
			_xxeProtectRule = protectRules.OfType<XXEProtectRule>().SingleOrDefault();
			_stackTraceProvider = stackTraceProvider;
			_stackTraceCache = stackTraceCache;
		}

		/// <summary>
		/// Builds a new enter handler on every call; all handlers created share the same configured
		/// rule objects.
		/// </summary>
		public IMethodEnter GetMethodEnterHandlerForRule(ProtectRule rule)
		{
			switch (rule.Name)
			{
				// Command injection checks combine several rules, including the path traversal
				// bypass and deserialization rules, plus the stack trace provider.
				case "cmd-injection":
					return new Rules.Cmdinjection.ProcessStartEnter(
						_cmdInjectionRule,
						_cmdInjectionSemanticChainedCommandsRule,
						_cmdInjectionSemanticDangerousPathsRule,
						_cmdInjectionCommandBackdoorsRule,
						_pathTraversalSecurityBypassRule,
						_untrustedDeserializationRule,
						_stackTraceProvider);

				case "path-traversal":
					return new Rules.Pathtraversal.FileOpenEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);

				// Takes the same rule pair as the plain path traversal case but uses a different
				// handler class, selected by the separate rule name.
				case "path-traversal-12":
					return new Rules.Pathtraversal.FileOpenTwoParamsEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);

				case "sql-injection":
					return new Rules.SqlInjection.DbQueryExecuteEnter(_sqlInjectionRule, _sqlSemanticRules, _stackTraceCache);

				case "xxe-read":
					return new XmlReadEnter(_xxeProtectRule);

				case "xxe-dtd-start":
					return new XxeDtdParseEnter(_xxeProtectRule);

				case "xxe-dtd-clr2":
					return new XxeDtdClr2Enter(_xxeProtectRule);

				// All deserialization cases share one handler class and differ only in the
				// serializer label, number and type passed in; for example, JSON.NET gets 1 and
				// string while XmlSerializer gets 0 and Type.
				case "des-json-net":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "JSON.NET", 1 , typeof(string));

				case "des-binary":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "BinaryFormatter", 1, typeof(string));

				case "des-xml":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "XmlSerializer", 0 , typeof(System.Type));

				case "des-data-contract":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "DataContractSerializer", 0, typeof(System.Type));

				case "des-net-data-contract":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "NetDataContractSerializer", 0 , typeof(System.Type));

				case "des-javascript":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", 0 , typeof(string));

				case "des-soap":
					return new DeserializationMethodEnter(_untrustedDeserializationRule, "SoapFormatter", 1 , typeof(string));

				// Returning null rather than throwing marks the name as not handled by this
				// builder.
				default:
					return null;
			}
		}

		/// <summary>
		/// Only the two DTD end names have after-leave handlers, and they differ only in the
		/// boolean passed, which is true for the async name.
		/// </summary>
		public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectRule rule)
		{
			switch (rule.Name)
			{
				case "xxe-dtd-end":
					return new DtdEventHandler(_xxeProtectRule, false);

				case "xxe-dtd-end-async":
					return new DtdEventHandler(_xxeProtectRule, true);

				default:
					return null;
			}
		}
	}
}
