/*
 * Builds the method-enter and method-leave handlers that the protect instrumentation attaches to
 * hooked methods, choosing each one from a hook rule's name. The constructor picks each concrete
 * rule type out of the configured rule array and passes it through its matching factory, so every
 * handler built later shares the same wrapped rule instances held in readonly fields. For most
 * names GetMethodEnterHandlerForRule creates a new handler on each call, but for two names it
 * returns the single injected handler instance instead. Names neither lookup knows yield null.
 */
using LanlaTra.Instrumentation;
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
using System.Linq;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Holds no mutable state after construction, so its two lookup methods only read the fields
    /// set by the constructor.
    /// </summary>
    public class CommonProtectHookBuilder : IProtectHookBuilder
    {
        public CommonProtectHookBuilder(IConfigurableProtectRule[] protectRules,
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
            // SingleOrDefault gives null when protectRules holds no rule of that type and throws
            // InvalidOperationException when it holds more than one, so a duplicated rule type
            // fails construction while a missing one passes null to the factory.
            _cmdInjectionRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionInputTracingProtectRule>().SingleOrDefault());
            // One command-injection factory wraps four distinct rule types, which is why all four
            // fields share the ICmdInjectionProtectRule interface.
            _cmdInjectionSemanticChainedCommandsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticChainedCommandsProtectRule>().SingleOrDefault());
            _cmdInjectionSemanticDangerousPathsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionSemanticDangerousPathsProtectRule>().SingleOrDefault());
            _cmdInjectionCommandBackdoorsRule = wrappedCmdInjectionProtectRuleFactory.Create(protectRules.OfType<CmdInjectionCommandBackdoorsProtectRule>().SingleOrDefault());
            _pathTraversalRule = wrappedPathTraversalInputTracingProtectRuleFactory.Create(protectRules.OfType<PathTraversalInputTracingProtectRule>().SingleOrDefault());
            _stackTraceProvider = stackTraceProvider;
            _sqlInjectionRule = wrappedISqlInjectionInputTracingProtectRuleFactory.Create(protectRules.OfType<SqlInjectionInputTracingProtectRule>().SingleOrDefault());
            _telerikUploadEnter = telerikUploadEnter;
            _untrustedDeserializationRule = wrappedUntrustedDeserializationProtectRuleFactory.Create(protectRules.OfType<UntrustedDeserializationProtectRule>().SingleOrDefault());
            _processStartInfoHelper = processStartInfoHelper;
            _xxeProtectRule = wrappedXXEProtectRuleFactory.Create(protectRules.OfType<XXEProtectRule>().SingleOrDefault());
            // This bypass rule is shared by both path-traversal enter handlers and by the
            // process-start handler.
            _pathTraversalSecurityBypassRule = wrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory.Create(protectRules.OfType<PathTraversalSemanticFileSecurityBypassProtectRule>().SingleOrDefault());
            _semanticAnalysisDecider = semanticAnalysisDecider;
            _semanticSqlRulesProcessor = semanticSqlRulesProcessor;
            _runtimeUtil = runtimeUtil;
            _entityFrameworkUnsafeMethodEnter = entityFrameworkUnsafeMethodEnter;
        }

        /// <summary>
        /// The switch compares rule.Name exactly and case-sensitively, so callers must handle a
        /// null result for any name not listed.
        /// </summary>
        public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "cmd-injection":
                    // One process-start hook feeds all four command-injection rules plus the
                    // path-traversal bypass and deserialization rules, so several rule families
                    // are evaluated at that single hook.
                    return new ProcessStartEnter(_cmdInjectionRule, _cmdInjectionSemanticChainedCommandsRule, _cmdInjectionSemanticDangerousPathsRule, _cmdInjectionCommandBackdoorsRule, _pathTraversalSecurityBypassRule, _untrustedDeserializationRule, _processStartInfoHelper, _runtimeUtil, _stackTraceProvider);
                case "path-traversal":
                    return new FileOpenEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
                // Both path-traversal names get the same two rules and differ only in the handler
                // class, with "path-traversal-12" selecting the two-parameter variant.
                case "path-traversal-12":
                    return new FileOpenTwoParamsEnter(_pathTraversalRule, _pathTraversalSecurityBypassRule);
                case "sql-injection":
                    // Besides the input-tracing rule, the SQL handler receives the semantic
                    // processor and the decider that gates semantic analysis.
                    return new DbQueryExecuteEnter(_sqlInjectionRule, _semanticSqlRulesProcessor, _semanticAnalysisDecider);
                case "EntityFrameworkUnsafeMethodEnter":
                    // Returns the injected instance rather than a new one, so every hook with this
                    // name shares the same handler object.
                    return _entityFrameworkUnsafeMethodEnter;
                case "xxe-read":
                    return new XmlReadEnter(_xxeProtectRule);
                case "xxe-dtd-start":
                    return new XxeDtdParseEnter(_xxeProtectRule);
                case "des-json-net":
                    // The deserialization cases differ only in the label, integer and type passed
                    // to DeserializationMethodEnter, for example "JSON.NET" with 1 and string
                    // versus "XmlSerializer" below with 0 and System.Type.
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JSON.NET", 1, typeof(string));
                case "des-binary":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "BinaryFormatter", 1, typeof(string));
                case "des-xml":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "XmlSerializer", 0, typeof(System.Type));
                case "des-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "DataContractSerializer", 0, typeof(System.Type));
                case "des-net-data-contract":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "NetDataContractSerializer", 0, typeof(System.Type));
                case "des-javascript-resolve":
                    // JavaScriptSerializer has two setups: "des-javascript-resolve" passes 0 and
                    // string, while "des-javascript-direct" passes 2 and System.Type.
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", 0, typeof(string));
                case "des-javascript-direct":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "JavaScriptSerializer", 2, typeof(System.Type));
                case "des-soap":
                    return new DeserializationMethodEnter(_untrustedDeserializationRule, "SoapFormatter", 1, typeof(string));
                case "telerik-upload":
                    // Like the Entity Framework case, this returns the shared injected handler
                    // instead of building one.
                    return _telerikUploadEnter;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only four names map to after-event handlers here; every other name, including all enter
        /// names, returns null.
        /// </summary>
        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
        {
            switch (rule.Name)
            {
                case "xxe-dtd-end":
                    // The boolean is the only difference between the two DTD-end cases: the
                    // "-async" name passes true and the plain name passes false.
                    return new DtdEventHandler(_xxeProtectRule, false);
                case "xxe-dtd-end-async":
                    return new DtdEventHandler(_xxeProtectRule, true);
                case "path-resolution":
                    // Both path-resolution handlers take only the input-tracing rule, not the
                    // security-bypass rule used by the enter handlers.
                    return new PathResolutionHandler(_pathTraversalRule);
                case "file-info-path-resolution":
                    return new FileInfoPathResolutionHandler(_pathTraversalRule);
                default:
                    return null;
            }
        }

        /// <summary>
        /// These rule fields hold whatever the factories returned, including for a rule type absent
        /// from protectRules, and are assigned once in the constructor.
        /// </summary>
        private readonly LanlaTra.Product.Protect.Rules.CmdInjection.ICmdInjectionProtectRule _cmdInjectionRule;
        private readonly LanlaTra.Product.Protect.Rules.CmdInjection.ICmdInjectionProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly LanlaTra.Product.Protect.Rules.CmdInjection.ICmdInjectionProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly LanlaTra.Product.Protect.Rules.CmdInjection.ICmdInjectionProtectRule _cmdInjectionCommandBackdoorsRule;

        private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalSecurityBypassRule;

        private readonly IUntrustedDeserializationProtectRule _untrustedDeserializationRule;

        private readonly LanlaTra.Product.Protect.Rules.Xxe.IXXEProtectRule _xxeProtectRule;
        private readonly LanlaTra.Product.Protect.Rules.SqlInjection.ISqlInjectionInputTracingProtectRule _sqlInjectionRule;
        private readonly LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.ISemanticSqlRulesProcessor _semanticSqlRulesProcessor;
        private readonly LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.IExecuteSemanticAnalysisDecider _semanticAnalysisDecider;

        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;
        private readonly IProcessStartInfoHelper _processStartInfoHelper;
        /// <summary>
        /// The two injected handler instances are stored as given and returned directly by
        /// GetMethodEnterHandlerForRule.
        /// </summary>
        private readonly EntityFrameworkUnsafeMethodEnter _entityFrameworkUnsafeMethodEnter;
        private readonly TelerikUploadEnter _telerikUploadEnter;
    }
}
