/*
 * Maps a hook rule's name to the handler that runs when an instrumented method is entered or left.
 * The constructor pulls at most one instance of each rule type out of the configured rules and
 * keeps the shared helpers. The two lookup methods then switch on the exact, case-sensitive rule
 * name and pass those fields to the handler for that name. Most names get a freshly built handler
 * on each call. "sql-injection" calls the injected factory instead, and
 * "EntityFrameworkUnsafeMethodEnter" returns the single instance the builder was given. A name not
 * listed in a method returns null from that method.
 */
using DalteNo.Utilities;
using LanlaTra.Policy.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Deserialization;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.Xxe;
using System;
using System.Linq;

namespace LanlaTra.Protect
{
    public class CommonProtectHookBuilder : IProtectHookBuilder
    {
        /// <summary>
        /// Each rule field holds the one configured instance of that rule type, or null when none
        /// was supplied; handlers receive these fields unchanged, so they can be handed null rules.
        /// </summary>
        private readonly CmdInjectionInputTracingProtectRule _cmdInjectionRule;
        private readonly CmdInjectionSemanticChainedCommandsProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly CmdInjectionSemanticDangerousPathsProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly CmdInjectionCommandBackdoorsProtectRule _cmdInjectionCommandBackdoorsRule;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IProcessStartInfoHelper _processStartInfoHelper;
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSecurityBypassRule;
        /// <summary>
        /// Invoked on every "sql-injection" lookup, so each call gets whatever the factory produces
        /// rather than a cached handler.
        /// </summary>
        private readonly Func<DbQueryExecuteEnter> _dbQueryExecuteEnterFactory;
        /// <summary>
        /// Returned as-is for every matching lookup, so all callers share this one object.
        /// </summary>
        private readonly EntityFrameworkUnsafeMethodEnter _entityFrameworkUnsafeMethodEnter;
        private readonly UntrustedDeserializationProtectRule _untrustedDeserializationRule;
        private readonly XXEProtectRule _xxeProtectRule;
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>
        /// protectRules must not be null, since OfType would throw; the order of the assignments
        /// below does not matter because none reads another field.
        /// </summary>
        public CommonProtectHookBuilder(IConfigurableProtectRule[] protectRules, IStackTraceProvider stackTraceProvider, IRuntimeUtil runtimeUtil, IProcessStartInfoHelper processStartInfoHelper, Func<DbQueryExecuteEnter> dbQueryExecuteEnterFactory, EntityFrameworkUnsafeMethodEnter entityFrameworkUnsafeMethodEnter)
        {
            // SingleOrDefault leaves the field null when the type is absent, and throws if the
            // array holds two rules of the same type.
            this._cmdInjectionRule = protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault();
            this._stackTraceProvider = stackTraceProvider;
            this._pathTraversalSecurityBypassRule = protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault();
            this._dbQueryExecuteEnterFactory = dbQueryExecuteEnterFactory;
            this._cmdInjectionSemanticChainedCommandsRule = protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault();
            this._cmdInjectionCommandBackdoorsRule = protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault();
            this._untrustedDeserializationRule = protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault();
            this._runtimeUtil = runtimeUtil;
            this._entityFrameworkUnsafeMethodEnter = entityFrameworkUnsafeMethodEnter;
            this._processStartInfoHelper = processStartInfoHelper;
            this._pathTraversalRule = protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault();
            this._cmdInjectionSemanticDangerousPathsRule = protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault();
            this._xxeProtectRule = protectRules.OfType<XXEProtectRule>().SingleOrDefault();
        }
        
        /// <summary>
        /// Only enter-hook names are handled here; a leave-hook name such as "xxe-dtd-end" falls
        /// through to null.
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "cmd-injection":
                    // The process-start handler takes all four command-injection rules plus the
                    // path-traversal bypass and deserialization rules, along with the process,
                    // runtime and stack-trace helpers.
                    return new ProcessStartEnter(_cmdInjectionRule, _cmdInjectionSemanticChainedCommandsRule, _cmdInjectionSemanticDangerousPathsRule, _cmdInjectionCommandBackdoorsRule, _pathTraversalSecurityBypassRule, _untrustedDeserializationRule, _processStartInfoHelper, _runtimeUtil, _stackTraceProvider);
                case "path-traversal":
                    return new FileOpenEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
                case "path-traversal-12":
                    // Same rules as "path-traversal", but built as the two-parameter handler
                    // variant.
                    return new FileOpenTwoParamsEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
                case "sql-injection":
                    return _dbQueryExecuteEnterFactory();
                case "EntityFrameworkUnsafeMethodEnter":
                    return _entityFrameworkUnsafeMethodEnter;
                case "xxe-read":
                    return new XmlReadEnter(_xxeProtectRule);
                case "xxe-dtd-start":
                    return new XxeDtdParseEnter(_xxeProtectRule);
                case "des-json-net":
                    // The des-* cases differ only in the label, integer and Type passed: JSON.NET,
                    // BinaryFormatter and SoapFormatter pass 1 with string, XmlSerializer and both
                    // data-contract serializers pass 0 with Type, JavaScriptSerializer passes 0
                    // with string.
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JSON.NET", 1, typeof(string) );
                case "des-binary":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "BinaryFormatter", 1, typeof(string));
                case "des-xml":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "XmlSerializer", 0, typeof(Type));
                case "des-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "DataContractSerializer", 0, typeof(Type));
                case "des-net-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "NetDataContractSerializer", 0, typeof(Type));
                case "des-javascript":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", 0, typeof(string));
                case "des-soap":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "SoapFormatter", 1, typeof(string));
            }

            // Null tells the caller there is no enter handler for this name.
            return null;
        }

        /// <summary>
        /// Counterpart of the enter lookup for handlers that run after the hooked method returns.
        /// </summary>
        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "xxe-dtd-end":
                    // The flag is false for the synchronous DTD hook and true for the async one.
                    return new DtdEventHandler(_xxeProtectRule, false);
                case "xxe-dtd-end-async":
                    return new DtdEventHandler(_xxeProtectRule, true);
                case "path-resolution":
                    return new PathResolutionHandler(_pathTraversalRule);
                case "file-info-path-resolution":
                    return new FileInfoPathResolutionHandler(_pathTraversalRule);
            }

            // Null tells the caller there is no leave handler for this name.
            return null;
        }
    }
}
