/*
 * Turns hook rule names into the handler objects run when a hooked method is entered or left. The
 * constructor picks each concrete protect rule out of the configured array by type, wraps it with
 * its matching factory and keeps the wrapped result next to the shared helpers. Each lookup then
 * switches on the rule's Name: most cases build a fresh handler around those stored rules, two
 * enter cases hand back an injected instance, and unknown names give null. Several handlers share
 * one rule object, such as the XXE rule used by both the DTD start and end hooks.
 */
#pragma warning disable 1591
using System;
using System.Linq;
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
using DalteNo.Utilities;

namespace LanlaTra.Product.Protect
{
    public class CommonProtectHookBuilder : IProtectHookBuilder
    {
        private readonly ICmdInjectionProtectRule _cmdInjectionRule;
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly ICmdInjectionProtectRule _cmdInjectionCommandBackdoorsRule;
        private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSecurityBypassRule;
        private readonly IUntrustedDeserializationProtectRule _untrustedDeserializationRule;
        private readonly IXXEProtectRule _xxeProtectRule;
        private readonly ISqlInjectionInputTracingProtectRule _sqlInjectionRule;
        private readonly ISemanticSqlRulesProcessor _semanticSqlRulesProcessor;
        private readonly IExecuteSemanticAnalysisDecider _semanticAnalysisDecider;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IProcessStartInfoHelper _processStartInfoHelper;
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
            WrappedISqlInjectionInputTracingProtectRuleFactory wrappedISqlInjectionInputTracingProtectRuleFactory)
        {
            // OfType also matches subclasses of the named rule type. SingleOrDefault yields null
            // when the array holds none, and throws InvalidOperationException when it holds two or
            // more, so a duplicated rule type stops construction. Whatever Create returns for a
            // null is what the handlers later receive.
            _cmdInjectionRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault());
            // The three semantic command rules and the backdoor rule go through the same factory
            // as the input tracing rule, so all four end up with one field type.
            _cmdInjectionSemanticChainedCommandsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault());
            _cmdInjectionSemanticDangerousPathsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault());
            _cmdInjectionCommandBackdoorsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault());
            // The bypass rule is later handed to the process start handler as well as to both file
            // open handlers.
            _pathTraversalSecurityBypassRule = wrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory.Create(protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault());
            _pathTraversalRule = wrappedPathTraversalInputTracingProtectRuleFactory.Create(protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault());
            _untrustedDeserializationRule = wrappedUntrustedDeserializationProtectRuleFactory.Create(protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault());
            _xxeProtectRule = wrappedXXEProtectRuleFactory.Create(protectRules.OfType<XXEProtectRule>().SingleOrDefault());
            _sqlInjectionRule = wrappedISqlInjectionInputTracingProtectRuleFactory.Create(protectRules.OfType<SqlInjectionInputTracingProtectRule>().SingleOrDefault());
            _semanticSqlRulesProcessor = semanticSqlRulesProcessor;
            _semanticAnalysisDecider = semanticAnalysisDecider;
            _stackTraceProvider = stackTraceProvider;
            _runtimeUtil = runtimeUtil;
            _processStartInfoHelper = processStartInfoHelper;
            _entityFrameworkUnsafeMethodEnter = entityFrameworkUnsafeMethodEnter;
            _telerikUploadEnter = telerikUploadEnter;
        }

        /// <summary>
        /// Matching is exact and case-sensitive on rule.Name. A null Name falls to default and
        /// returns null, while a null rule throws on the Name access. Each call builds a new
        /// handler except the Entity Framework and Telerik cases. Those two return the same
        /// injected instance every time, so any state they hold is shared by every hook that uses
        /// those names.
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "cmd-injection":
                    // Besides the four command injection rules, the process start hook also
                    // receives the path traversal bypass and deserialization rules, plus the three
                    // helpers.
                    return new ProcessStartEnter(
                        _cmdInjectionRule,
                        _cmdInjectionSemanticChainedCommandsRule,
                        _cmdInjectionSemanticDangerousPathsRule,
                        _cmdInjectionCommandBackdoorsRule,
                        _pathTraversalSecurityBypassRule,
                        _untrustedDeserializationRule,
                        _processStartInfoHelper,
                        _runtimeUtil,
                        _stackTraceProvider);

                case "path-traversal":
                    return new FileOpenEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);

                case "path-traversal-12":
                    // Same rule pair as path-traversal, but wrapped in a different handler type.
                    return new FileOpenTwoParamsEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);

                case "sql-injection":
                    // Alongside the input tracing rule, this handler gets the semantic SQL
                    // processor and the decider passed to the constructor.
                    return new DbQueryExecuteEnter(
                        _sqlInjectionRule,
                        _semanticSqlRulesProcessor,
                        _semanticAnalysisDecider);

                // This label is a type name rather than a dashed rule name, so hook configuration
                // must use this exact string.
                case "EntityFrameworkUnsafeMethodEnter":
                    return _entityFrameworkUnsafeMethodEnter;

                case "xxe-read":
                    return new XmlReadEnter(_xxeProtectRule);

                case "xxe-dtd-start":
                    return new XxeDtdParseEnter(_xxeProtectRule);

                case "des-json-net":
                    // Each deserialization case passes a serializer label, an argument index and a
                    // type. The two JavaScriptSerializer cases share a label but differ in index
                    // and type (0 with string, 2 with Type), so the label alone does not tell
                    // those hooks apart.
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JSON.NET", argsIdxVal: 1, typeof(string));

                case "des-binary":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "BinaryFormatter", argsIdxVal: 1, typeof(string));

                case "des-xml":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "XmlSerializer", argsIdxVal: 0, typeof(Type));

                case "des-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "DataContractSerializer", argsIdxVal: 0, typeof(Type));

                case "des-net-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "NetDataContractSerializer", argsIdxVal: 0, typeof(Type));

                case "des-javascript-resolve":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", argsIdxVal: 0, typeof(string));

                case "des-javascript-direct":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", argsIdxVal: 2, typeof(Type));

                case "des-soap":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "SoapFormatter", argsIdxVal: 1, typeof(string));

                case "telerik-upload":
                    return _telerikUploadEnter;

                // Unknown names yield null, so callers must treat null as no enter handler for
                // that rule.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the same exact-match lookup, for method exit, and every case here builds a new
        /// handler. None of these names appears in the enter switch, so any given name resolves in
        /// at most one of the two methods.
        /// </summary>
        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "xxe-dtd-end":
                    // Both DTD end handlers share the XXE rule already given to the xxe-read and
                    // xxe-dtd-start enter handlers. Only the isAsync flag separates the sync hook
                    // from the async one.
                    return new DtdEventHandler(_xxeProtectRule, isAsync: false);

                case "xxe-dtd-end-async":
                    return new DtdEventHandler(_xxeProtectRule, isAsync: true);

                case "path-resolution":
                    // Both path resolution handlers get only the input tracing rule, not the
                    // bypass rule that the file open handlers also receive.
                    return new PathResolutionHandler(_pathTraversalRule);

                case "file-info-path-resolution":
                    return new FileInfoPathResolutionHandler(_pathTraversalRule);

                default:
                    return null;
            }
        }
    }
}
