/*
 * Handles entry into an instrumented method on a Process. It collects the executable name and
 * argument text from its ProcessStartInfo. It then hands them, with one shared stack trace, to six
 * protect rules covering command injection, path traversal and untrusted deserialization. It
 * returns quietly when the instance is not a Process, when reading StartInfo throws or yields
 * null, or when every rule is off. Where the runtime exposes ArgumentList, a non-empty list
 * replaces the Arguments string.
 */
using System.Diagnostics;
using System.Security;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Shared;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class ProcessStartEnter : IMethodEnter
    {
        private readonly CmdInjectionInputTracingProtectRule _cmdInjectionRule;
        private readonly CmdInjectionSemanticChainedCommandsProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly CmdInjectionSemanticDangerousPathsProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly CmdInjectionCommandBackdoorsProtectRule _cmdInjectionCommandBackdoorsRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalFileSecurityBypassRule;
        private readonly UntrustedDeserializationProtectRule _untrustedDeserializationRule;
        private readonly IProcessStartInfoHelper _processStartInfoHelper;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IStackTraceProvider _stackTraceProvider;

        public ProcessStartEnter(CmdInjectionInputTracingProtectRule cmdInjectionRule,
            CmdInjectionSemanticChainedCommandsProtectRule cmdInjectionSemanticChainedCommandsRule,
            CmdInjectionSemanticDangerousPathsProtectRule cmdInjectionSemanticDangerousPathsRule,
            CmdInjectionCommandBackdoorsProtectRule cmdInjectionCommandBackdoorsRule,
            PathTraversalSemanticFileSecurityBypassProtectRule pathTraversalFileSecurityBypassRule,
            UntrustedDeserializationProtectRule untrustedDeserializationRule, IProcessStartInfoHelper processStartInfoHelper, IRuntimeUtil runtimeUtil, IStackTraceProvider stackTraceProvider)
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

        /// <summary>
        /// The instrumented instance arrives as context.ThisObject; any object that is not a
        /// Process is ignored.
        /// </summary>
        [SecuritySafeCritical]
        public void Enter(ref DataFlowContext context)
        {
            var process = context.ThisObject as Process;
            if (process == null)
            {
                return;
            }

            ProcessStartInfo processStartInfo = null;
            // Any exception from the StartInfo getter ends the check quietly, so the instrumented
            // call itself is not disturbed.
            try
            {
                processStartInfo = process.StartInfo;
            }
            catch
            {
                return;
            }

            if (processStartInfo == null)
            {
                return;
            }

            // Inspection is skipped only when all six modes are OFF. The deserialization rule is
            // compared against a different ProtectionMode enum from the other five. If any one
            // rule is on, all six are still called below, whatever their own modes.
            if (_cmdInjectionRule.Mode == AssessProtectEvaluate.AssessMode.OFF &&
                _cmdInjectionCommandBackdoorsRule.Mode == AssessProtectEvaluate.AssessMode.OFF &&
                _cmdInjectionSemanticChainedCommandsRule.Mode == AssessProtectEvaluate.AssessMode.OFF &&
                _cmdInjectionSemanticDangerousPathsRule.Mode == AssessProtectEvaluate.AssessMode.OFF &&
                _pathTraversalFileSecurityBypassRule.Mode == AssessProtectEvaluate.AssessMode.OFF &&
                _untrustedDeserializationRule.Mode == Common.TeamServerMessages.AppCreate.ProtectionMode.OFF)
            {
                return;
            }

            var args = processStartInfo.Arguments;

            // https://learn.microsoft.com/dotnet/api/system.diagnostics.processstartinfo.argumentlist
            // ArgumentList exists only on .NET Core, so reflection is required to access it
            if (_runtimeUtil.NetCore)
            {
                var argumentList = _processStartInfoHelper.GetArgumentList(processStartInfo);
                // An empty or unavailable list leaves the Arguments string in place. Elements are
                // joined with single spaces and no quoting, so ["-c", "ls /tmp"] becomes "-c ls
                // /tmp".
                if (argumentList != null && argumentList.Count > 0)
                {
                    args = string.Join(" ", argumentList);
                }
            }

            // Built once and shared by all six calls, so each rule gets the same stack for this
            // launch.
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

            // The rules are called in this fixed order with identical file name, arguments and
            // stack trace.
            _cmdInjectionRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
            _untrustedDeserializationRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
            _cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
            _cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
            _cmdInjectionCommandBackdoorsRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
            _pathTraversalFileSecurityBypassRule.OnCommandExecuted(processStartInfo.FileName, args, stackTrace);
        }
    }
}
