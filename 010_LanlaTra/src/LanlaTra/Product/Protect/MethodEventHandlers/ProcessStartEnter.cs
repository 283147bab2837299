/*
 * Runs on entry to an instrumented Process.Start call. It reads the process's StartInfo and passes
 * the executable name, the arguments and one captured stack trace to six protect rules. It returns
 * early when there is no Process instance, when StartInfo is null, or when every rule's mode is
 * OFF, so no stack trace is built in those cases. On .NET Core, a non-empty ArgumentList from the
 * injected helper replaces the Arguments string, joined with single spaces. All collaborators
 * arrive through the constructor and are kept in readonly fields, and the handler holds no other
 * state.
 */
using System.Diagnostics;
using System.Security;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Shared;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    /// Entry handler for Process.Start
    public class ProcessStartEnter : IMethodEnter
    {
        private readonly ICmdInjectionProtectRule _cmdInjectionRule;
        /// <summary>
        /// The four command-injection rules share one interface and differ only by constructor
        /// parameter position, so swapping arguments where this class is built would silently swap
        /// which rule lands in which field.
        /// </summary>
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly ICmdInjectionProtectRule _cmdInjectionCommandBackdoorsRule;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalFileSecurityBypassRule;
        private readonly IUntrustedDeserializationProtectRule _untrustedDeserializationRule;
        private readonly IProcessStartInfoHelper _processStartInfoHelper;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IStackTraceProvider _stackTraceProvider;

        public ProcessStartEnter(
            ICmdInjectionProtectRule cmdInjectionRule,
            ICmdInjectionProtectRule cmdInjectionSemanticChainedCommandsRule,
            ICmdInjectionProtectRule cmdInjectionSemanticDangerousPathsRule,
            ICmdInjectionProtectRule cmdInjectionCommandBackdoorsRule,
            IPathTraversalSemanticFileSecurityBypassProtectRule pathTraversalFileSecurityBypassRule,
            IUntrustedDeserializationProtectRule untrustedDeserializationRule,
            IProcessStartInfoHelper processStartInfoHelper,
            IRuntimeUtil runtimeUtil,
            IStackTraceProvider stackTraceProvider)
        {
            _cmdInjectionRule = cmdInjectionRule;
            _cmdInjectionSemanticChainedCommandsRule = cmdInjectionSemanticChainedCommandsRule;
            _cmdInjectionSemanticDangerousPathsRule = cmdInjectionSemanticDangerousPathsRule;
            _cmdInjectionCommandBackdoorsRule = cmdInjectionCommandBackdoorsRule;
            _pathTraversalFileSecurityBypassRule = pathTraversalFileSecurityBypassRule;
            _untrustedDeserializationRule = untrustedDeserializationRule;
            _processStartInfoHelper = processStartInfoHelper;
            _runtimeUtil = runtimeUtil;
            _stackTraceProvider = stackTraceProvider;
        }

        [SecuritySafeCritical]
        public void Enter(ref DataflowContext context)
        {
            // Note the extra check for != null as the IsInstance instrumented code does not have this already
            // ThisObject will be null if this is a static invocation of Process.Start which is valid usage, can be ignored
            if (!(context.ThisObject is Process process))
            {
                return;
            }

            var startInfo = process.StartInfo;
            if (startInfo == null)
            {
                return;
            }

            // All six modes are checked before any other work, so arguments and a stack trace are
            // never built when every rule is OFF. If even one rule is not OFF, all six
            // OnCommandExecuted calls below still run.
            if ( // not on any of the rules
                _cmdInjectionRule.Mode == ProtectionMode.OFF
                && _cmdInjectionCommandBackdoorsRule.Mode == ProtectionMode.OFF
                && _cmdInjectionSemanticChainedCommandsRule.Mode == ProtectionMode.OFF
                && _cmdInjectionSemanticDangerousPathsRule.Mode == ProtectionMode.OFF
                && _pathTraversalFileSecurityBypassRule.Mode == ProtectionMode.OFF
                && _untrustedDeserializationRule.Mode == ProtectionMode.OFF)
            {
                return;
            }

            // The Arguments string is the default, and it is kept when ArgumentList is unavailable
            // or empty.
            var arguments = startInfo.Arguments;

            if (_runtimeUtil.NetCore)
            {
                var argumentList = _processStartInfoHelper.GetArgumentList(startInfo);
                // The helper returns null when the ArgumentList property cannot be resolved
                // through reflection. An empty list leaves the Arguments string in use.
                if (argumentList != null && argumentList.Count > 0)
                {
                    // For example, ArgumentList ["-c", "ls /tmp"] becomes "-c ls /tmp". The join
                    // adds no quoting, so one element containing a space reads the same as two
                    // separate elements.
                    arguments = string.Join(" ", argumentList);
                }
            }

            // A single stack trace is generated and shared by all six rules instead of one per
            // rule.
            var sampleStackTrace = _stackTraceProvider.GenerateProtectStackTrace();

            // Every rule gets the same FileName, arguments and stack trace, and the rules are
            // called in this fixed order whatever their individual modes.
            _cmdInjectionRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
            _untrustedDeserializationRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
            _cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
            _cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
            _cmdInjectionCommandBackdoorsRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
            _pathTraversalFileSecurityBypassRule.OnCommandExecuted(startInfo.FileName, arguments, sampleStackTrace);
        }
    }
}
