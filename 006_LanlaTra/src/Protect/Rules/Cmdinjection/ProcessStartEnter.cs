/*
 * Runs on entry to a hooked method of a Process and passes the file name and arguments from its
 * StartInfo to six protect rules. It returns early when the instance is not a Process, has no
 * StartInfo, or when every rule is OFF. Otherwise it builds one protect stack trace, shares it
 * across all six rules and calls them in a fixed sequence, so an exception thrown by one prevents
 * the later ones from running.
 */
using DalteNo;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Diagnostics;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.Deserialization;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class ProcessStartEnter : MethodEventHandlers.IMethodEnter
    {
        private readonly CmdInjectionInputTracingProtectRule _cmdInjectionRule;
        private readonly CmdInjectionSemanticChainedCommandsProtectRule _cmdInjectionSemanticChainedCommandsRule;
        private readonly CmdInjectionSemanticDangerousPathsProtectRule _cmdInjectionSemanticDangerousPathsRule;
        private readonly CmdInjectionCommandBackdoorsProtectRule _cmdInjectionCommandBackdoorsRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalFileSecurityBypassRule;
        private readonly UntrustedDeserializationProtectRule _untrustedDeserializationRule;
        private readonly IStackTraceProvider _stackTraceProvider;

        public ProcessStartEnter(CmdInjectionInputTracingProtectRule cmdInjectionRule,
                                 CmdInjectionSemanticChainedCommandsProtectRule cmdInjectionSemanticChainedCommandsRule,
                                 CmdInjectionSemanticDangerousPathsProtectRule cmdInjectionSemanticDangerousPathsRule,
                                 CmdInjectionCommandBackdoorsProtectRule cmdInjectionCommandBackdoorsRule,
                                 PathTraversalSemanticFileSecurityBypassProtectRule pathTraversalFileSecurityBypassRule,
                                 UntrustedDeserializationProtectRule untrustedDeserializationRule,
                                 IStackTraceProvider stackTraceProvider)
        {
            _cmdInjectionRule = cmdInjectionRule;
            _cmdInjectionSemanticChainedCommandsRule = cmdInjectionSemanticChainedCommandsRule;
            _cmdInjectionSemanticDangerousPathsRule = cmdInjectionSemanticDangerousPathsRule;
            _cmdInjectionCommandBackdoorsRule = cmdInjectionCommandBackdoorsRule;
            _pathTraversalFileSecurityBypassRule = pathTraversalFileSecurityBypassRule;
            _untrustedDeserializationRule = untrustedDeserializationRule;
            _stackTraceProvider = stackTraceProvider;
        }

        [System.Security.SecuritySafeCritical]
        public void Enter(ref Sensors.DataFlow.DataFlowContext context)
        {
            // ThisObject is the instance the hooked call runs on; anything that is not a Process,
            // or whose StartInfo is null, is ignored.
            var startInfo = (context.ThisObject as Process)?.StartInfo;
            if (startInfo == null)
            {
                return;
            }

            // Checking every mode first avoids generating a stack trace when no rule would use it.
            // If even one rule is on, all six are called regardless of their own modes; the
            // dangerous-paths rule, for one, returns at once when OFF.
            if (_cmdInjectionRule.Mode == ProtectionMode.OFF &&
                _cmdInjectionCommandBackdoorsRule.Mode == ProtectionMode.OFF &&
                _cmdInjectionSemanticChainedCommandsRule.Mode == ProtectionMode.OFF &&
                _cmdInjectionSemanticDangerousPathsRule.Mode == ProtectionMode.OFF &&
                _pathTraversalFileSecurityBypassRule.Mode == ProtectionMode.OFF
                && _untrustedDeserializationRule.Mode == ProtectionMode.OFF)
            {
                Logging.LogVerbose(() => $"{nameof(ProcessStartEnter)}.{nameof(Enter)}: Not analyzing execution because all rules are in {ProtectionMode.OFF} mode");
                return;
            }

            // Built once and passed to every rule, so all samples from this launch carry the same
            // stack.
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
            // Sequence matters: the dangerous-paths rule throws to block, so when it blocks, the
            // backdoor and file-security-bypass rules below it never run.
            _cmdInjectionRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
            _untrustedDeserializationRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
            _cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
            _cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
            _cmdInjectionCommandBackdoorsRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
            _pathTraversalFileSecurityBypassRule.OnCommandExecuted(startInfo.FileName, startInfo.Arguments, stackTrace);
        }
    }
}
