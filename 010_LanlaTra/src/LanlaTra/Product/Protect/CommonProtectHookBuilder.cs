/*
 * Maps the hook rule names found in the protect policy to the handlers that run when an
 * instrumented method is entered or left. The constructor picks each configured rule out of a
 * single array by its concrete type and passes it through the matching wrapper factory. The
 * wrapped rules are kept in fields. The two lookup methods then either hand those shared wrapped
 * rules to newly built handler objects or return handler instances that were injected ready-made.
 * A name that neither switch knows yields null, so callers must be ready for null.
 */
using DalteNo.Utilities;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Product.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Product.Shared;
using System.Linq;

namespace LanlaTra.Product.Protect
{
	public class CommonProtectHookBuilder : IProtectHookBuilder
	{
		/// <summary>
		/// The four command injection rules share one interface and are all wrapped by the same
		/// factory. They always reach ProcessStartEnter together.
		/// </summary>
		private readonly ICmdInjectionProtectRule _cmdInjectionRule;
		private readonly ICmdInjectionProtectRule _cmdInjectionSemanticChainedCommandsRule;
		private readonly ICmdInjectionProtectRule _cmdInjectionSemanticDangerousPathsRule;
		private readonly ICmdInjectionProtectRule _cmdInjectionCommandBackdoorsRule;

		private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
		/// <summary>
		/// This rule is shared by the command injection handler and both file-open handlers.
		/// </summary>
		private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSecurityBypassRule;

		private readonly IUntrustedDeserializationProtectRule _untrustedDeserializationRule;

		private readonly IXXEProtectRule _xxeProtectRule;

		private readonly ISqlInjectionInputTracingProtectRule _sqlInjectionRule;
		/// <summary>
		/// The semantic SQL processor and decider are passed only to DbQueryExecuteEnter.
		/// </summary>
		private readonly ISemanticSqlRulesProcessor _semanticSqlRulesProcessor;
		private readonly IExecuteSemanticAnalysisDecider _semanticAnalysisDecider;

		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IProcessStartInfoHelper _processStartInfoHelper;

		/// <summary>
		/// This injected handler is returned as is, so one instance serves every hook with its
		/// name.
		/// </summary>
		private readonly EntityFrameworkUnsafeMethodEnter _entityFrameworkUnsafeMethodEnter;

		private readonly TelerikUploadEnter _telerikUploadEnter;

		public CommonProtectHookBuilder(
			IConfigurableProtectRule[] protectRules,
			IStackTraceProvider stackTraceProvider,
			IRuntimeUtil runtimeUtil,
			IProcessStartInfoHelper processStartInfoHelper,
			ISemanticSqlRulesProcessor semanticSqlRulesProcessor,
			IExecuteSemanticAnalysisDecider semanticAnalysisDecider,
			EntityFrameworkUnsafeMethodEnter entityFrameworkUnsafeMethodEnter,
			TelerikUploadEnter telerikUploadEnter,
			WrappedCmdInjectionProtectRuleFactory wrappedCmdInjectionProtectRuleFactory,
			WrappedPathTraversalInputTracingProtectRuleFactory wrappedPathTraversalInputTracingProtectRuleFactory,
			WrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory wrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory,
			WrappedUntrustedDeserializationProtectRuleFactory wrappedUntrustedDeserializationProtectRuleFactory,
			WrappedXXEProtectRuleFactory wrappedXXEProtectRuleFactory,
			WrappedISqlInjectionInputTracingProtectRuleFactory wrappedISqlInjectionInputTracingProtectRuleFactory
		)
		{
			// SingleOrDefault yields null when the array holds no rule of that type. It throws
			// InvalidOperationException when it holds two or more, so a duplicated rule type makes
			// construction fail. The same applies to every rule lookup below.
			_cmdInjectionRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault());
			_pathTraversalRule = wrappedPathTraversalInputTracingProtectRuleFactory.Create(protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault());
			_cmdInjectionSemanticChainedCommandsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault());
			_stackTraceProvider = stackTraceProvider;
			_entityFrameworkUnsafeMethodEnter = entityFrameworkUnsafeMethodEnter;
			_cmdInjectionSemanticDangerousPathsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault());
			_pathTraversalSecurityBypassRule = wrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory.Create(protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault());
			_xxeProtectRule = wrappedXXEProtectRuleFactory.Create(protectRules.OfType<XXEProtectRule>().SingleOrDefault());
			_untrustedDeserializationRule = wrappedUntrustedDeserializationProtectRuleFactory.Create(protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault());
			_cmdInjectionCommandBackdoorsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault());
			_runtimeUtil = runtimeUtil;
			_processStartInfoHelper = processStartInfoHelper;
			_sqlInjectionRule = wrappedISqlInjectionInputTracingProtectRuleFactory.Create(protectRules.OfType<SqlInjectionInputTracingProtectRule>().SingleOrDefault());
			_semanticSqlRulesProcessor = semanticSqlRulesProcessor;
			_semanticAnalysisDecider = semanticAnalysisDecider;
			_telerikUploadEnter = telerikUploadEnter;
		}

		/// <summary>
		/// Returns the handler to run on method entry for the given policy rule.
		/// </summary>
		public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
		{
			// Names match exactly and case-sensitively. Except for the two injected instances,
			// each call builds a new handler around the shared wrapped rules.
			switch (rule.Name)
			{
				case "sql-injection":
					return new DbQueryExecuteEnter(_sqlInjectionRule, _semanticSqlRulesProcessor, _semanticAnalysisDecider);
				case "EntityFrameworkUnsafeMethodEnter":
					return _entityFrameworkUnsafeMethodEnter;
				case "cmd-injection":
					// Besides the four command injection rules, this handler also receives the
					// path traversal bypass rule and the deserialization rule, plus the process,
					// runtime and stack trace helpers.
					return new ProcessStartEnter(_cmdInjectionRule, _cmdInjectionSemanticChainedCommandsRule, _cmdInjectionSemanticDangerousPathsRule, _cmdInjectionCommandBackdoorsRule, _pathTraversalSecurityBypassRule,
						_untrustedDeserializationRule, _processStartInfoHelper, _runtimeUtil, _stackTraceProvider);
				case "path-traversal":
					return new FileOpenEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
				case "path-traversal-12":
					return new FileOpenTwoParamsEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
				case "des-net-data-contract":
					// The deserialization cases differ only in the deserializer name, an integer
					// and a type. For example, "des-soap" passes 1 with string, while "des-xml"
					// passes 0 with Type.
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "NetDataContractSerializer",
						0, typeof(System.Type));
				case "des-data-contract":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "DataContractSerializer",
						0, typeof(System.Type));
				case "des-soap":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "SoapFormatter",
						1, typeof(string));
				case "des-xml":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "XmlSerializer",
						0, typeof(System.Type));
				case "des-binary":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "BinaryFormatter",
						1, typeof(string));
				case "des-json-net":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "JSON.NET",
						1, typeof(string));
				case "des-javascript-direct":
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "JavaScriptSerializer",
						0, typeof(string));
				case "des-javascript-resolve":
					// This uses the same deserializer name as "des-javascript-direct" but passes 2
					// and Type instead of 0 and string.
					return new DeserializationMethodEnter(_untrustedDeserializationRule,
						deserializerName: "JavaScriptSerializer", 2, typeof(System.Type));
				case "xxe-dtd-start":
					return new XxeDtdParseEnter(_xxeProtectRule);
				case "xxe-read":
					return new XmlReadEnter(_xxeProtectRule);
				case "telerik-upload":
					// The same injected instance is returned for every "telerik-upload" rule.
					return _telerikUploadEnter;
			}

			// Any unmatched name gives null, including names handled only on method leave, such as
			// "xxe-dtd-end".
			return null;
		}

		/// <summary>
		/// Counterpart for method leave. Its names are disjoint from those of the entry switch.
		/// </summary>
		public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
		{
			switch (rule.Name)
			{
				case "xxe-dtd-end":
					// The boolean is true only for the "-async" variant of the DTD end hook.
					return new DtdEventHandler(_xxeProtectRule, false);
				case "xxe-dtd-end-async":
					return new DtdEventHandler(_xxeProtectRule, true);
				case "path-resolution":
					// Both path resolution handlers get only the input tracing rule, not the
					// bypass rule.
					return new PathResolutionHandler(_pathTraversalRule);
				case "file-info-path-resolution":
					return new FileInfoPathResolutionHandler(_pathTraversalRule);
			}

			// Unknown names, including entry-only names, give null.
			return null;
		}
	}
}
