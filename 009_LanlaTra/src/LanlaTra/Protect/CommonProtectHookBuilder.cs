/*
 * Turns configured Protect rules into method hook handlers. The constructor picks out at most one
 * instance of each concrete rule type and keeps the given SQL semantic processor and stack trace
 * services. The two lookup methods then map a rule name to a new enter or leave handler, and every
 * handler built by this object shares those same rule instances. Names with no mapping get null
 * rather than an exception.
 */
using DalteNo.Policy.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.Deserialization;
using System.Linq;
using LanlaTra.Protect.Rules.Xxe;
using LanlaTra.Model.Trace;

namespace LanlaTra.Protect
{
	/// <inheritdoc cref="IProtectHookBuilder"/>
	public class CommonProtectHookBuilder : IProtectHookBuilder
	{
		private readonly CmdInjectionInputTracingProtectRule cmdInjectionInputTracingRule;
		private readonly PathTraversalInputTracingProtectRule pathTraversalInputTracingRule;
		private readonly SqlInjectionInputTracingProtectRule sqlInputTracingRule;
		private readonly ISqlSemanticRulesProcessor sqlSemanticProcessor;
		private readonly UntrustedDeserializationProtectRule deserializationRule;
		private readonly XXEProtectRule xxeProtectRule;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IStackTraceCache _stackTraceCache;
        private readonly CmdInjectionSemanticChainedCommandsProtectRule cmdInjectionSemanticChainedCommandsRule;
        private readonly CmdInjectionSemanticDangerousPathsProtectRule cmdInjectionSemanticDangerousPathsRule;
        private readonly CmdInjectionCommandBackdoorsProtectRule cmdInjectionCommandBackdoorsRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSemanticRule;

		/// <summary>
		/// SingleOrDefault leaves a field null when that rule type is not in protectRules, and
		/// throws InvalidOperationException when the array holds two of the same type. A null rule
		/// is passed on to handlers unchanged.
		/// </summary>
		public CommonProtectHookBuilder(ISqlSemanticRulesProcessor sqlSemanticRules, IConfigurableProtectRule[] protectRules, IStackTraceProvider stackTraceProvider, IStackTraceCache stackTraceCache)
		{
			this.cmdInjectionInputTracingRule = protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault();
			this.cmdInjectionSemanticChainedCommandsRule = protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault();
			this.cmdInjectionSemanticDangerousPathsRule = protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault();
			this.cmdInjectionCommandBackdoorsRule = protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault();
			this.pathTraversalInputTracingRule = protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault();
			this._pathTraversalSemanticRule = protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault();
			this.sqlInputTracingRule = protectRules.OfType<SqlInjectionInputTracingProtectRule>().SingleOrDefault();
			this.sqlSemanticProcessor = sqlSemanticRules;
			this.deserializationRule = protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault();
			this.xxeProtectRule = protectRules.OfType<XXEProtectRule>().SingleOrDefault();
			this._stackTraceProvider = stackTraceProvider;
			_stackTraceCache = stackTraceCache;
		}
		/// <inheritdoc />
		public IMethodEnter GetMethodEnterHandlerForRule(ProtectRule rule)
		{
			// Names must match exactly, since C# string switches are case-sensitive. Each call
			// builds a new handler instance, so two hooks for the same name never share handler
			// state.
			switch (rule.Name)
			{
				case "cmd-injection":
					// The cmd-injection handler takes four command-injection rules plus the path
					// traversal semantic rule, the deserialization rule and the stack trace
					// provider.
					return new ProcessStartEnter(this.cmdInjectionInputTracingRule, this.cmdInjectionSemanticChainedCommandsRule, this.cmdInjectionSemanticDangerousPathsRule, this.cmdInjectionCommandBackdoorsRule, this._pathTraversalSemanticRule, this.deserializationRule, this._stackTraceProvider);
				case "path-traversal":
					return new FileOpenEnter(this.pathTraversalInputTracingRule, this._pathTraversalSemanticRule);
				// This variant gets the same two path traversal rules as "path-traversal" but
				// builds a FileOpenTwoParamsEnter.
				case "path-traversal-12":
					return new FileOpenTwoParamsEnter(this.pathTraversalInputTracingRule, this._pathTraversalSemanticRule);
				case "sql-injection":
					return new DbQueryExecuteEnter(this.sqlInputTracingRule, this.sqlSemanticProcessor, this._stackTraceCache);
				case "xxe-read":
					return new XmlReadEnter(this.xxeProtectRule);
				case "xxe-dtd-start":
					return new XxeDtdParseEnter(this.xxeProtectRule);
				case "xxe-dtd-clr2":
					return new XxeDtdClr2Enter(this.xxeProtectRule);

				// Every serializer rule shares deserializationRule and passes a serializer name,
				// an integer and a Type. JSON.NET, BinaryFormatter and SoapFormatter pass 1 with
				// string. XmlSerializer, DataContractSerializer and NetDataContractSerializer pass
				// 0 with System.Type, and JavaScriptSerializer passes 0 with string.
				case "des-json-net":
					return new DeserializationMethodEnter(this.deserializationRule, "JSON.NET", 1, typeof(string));
				case "des-binary":
					return new DeserializationMethodEnter(this.deserializationRule, "BinaryFormatter", 1, typeof(string));
				case "des-xml":
					return new DeserializationMethodEnter(this.deserializationRule, "XmlSerializer", 0, typeof(System.Type));
				case "des-data-contract":
					return new DeserializationMethodEnter(this.deserializationRule, "DataContractSerializer", 0, typeof(System.Type));
				case "des-net-data-contract":
					return new DeserializationMethodEnter(this.deserializationRule, "NetDataContractSerializer", 0, typeof(System.Type));
				case "des-javascript":
					return new DeserializationMethodEnter(this.deserializationRule, "JavaScriptSerializer", 0, typeof(string));
				case "des-soap":
					return new DeserializationMethodEnter(this.deserializationRule, "SoapFormatter", 1, typeof(string));

				// Unmapped names, including the leave-only "xxe-dtd-end" names, return null, so
				// callers must check for null before hooking.
				default:
					return null;
			}
		}
		
		/// <inheritdoc />
		public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectRule rule)
		{
			// Only the two DTD end names get leave handlers. The boolean passed to DtdEventHandler
			// is true just for the "-async" name, and all other names, such as "xxe-dtd-start",
			// return null here.
			switch (rule.Name) 
			{
				case "xxe-dtd-end":
					return new DtdEventHandler(this.xxeProtectRule, false);

				case "xxe-dtd-end-async":
					return new DtdEventHandler(this.xxeProtectRule, true);

				default:
					return null;
			}
		}
	}

}
