/*
 * Runs when a hooked method is entered on a Process: it reads the process's ProcessStartInfo,
 * builds one argument string, captures a stack trace once, and hands file name, arguments and
 * trace to six protect rules. It returns early, before any of that work, if the target object is
 * not a Process, if StartInfo is null, or if all six rules have mode OFF. On .NET Core a non-empty
 * ArgumentList, joined with spaces, replaces the Arguments string.
 */
using DalteNo;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Shared;
using NLog;
using System.Diagnostics;


namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// Method handlers for System.Diagnostics.Process.Start(string, string)
    /// and System.Diagnostics.Process.Start()
    /// </summary>
    public class ProcessStartEnter : IMethodEnter
    {
        /// <summary>
        /// Each of these six rules is checked in the mode gate in Enter and, if the gate passes,
        /// notified of the command.
        /// </summary>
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
                                 UntrustedDeserializationProtectRule untrustedDeserializationRule,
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

        [System.Security.SecuritySafeCritical]
        public void Enter(ref DataFlowContext context)
        {
            // ThisObject is the instance the hooked call runs on; a call on any other type ends
            // here with nothing checked.
            if (!(context.ThisObject is Process process)){return;}

            ProcessStartInfo psi = null;
            psi = process.StartInfo;
            if (psi is null) { return; }

            // Returns unless at least one rule is not OFF, so no argument list is read and no
            // stack trace is built when every rule is switched off.
            if (!(_cmdInjectionRule.Mode != ProtectionMode.OFF ||
                  _cmdInjectionCommandBackdoorsRule.Mode != ProtectionMode.OFF ||
                  _cmdInjectionSemanticChainedCommandsRule.Mode != ProtectionMode.OFF ||
                  _cmdInjectionSemanticDangerousPathsRule.Mode != ProtectionMode.OFF ||
                  _pathTraversalFileSecurityBypassRule.Mode != ProtectionMode.OFF ||
                  _untrustedDeserializationRule.Mode != ProtectionMode.OFF))
                return;

            // Arguments is the default. For example, ArgumentList entries "-c" and "ls /tmp" give
            // "-c ls /tmp", which replaces whatever Arguments held.
            var arguments = psi.Arguments;
            // If available, the ArgumentList property provides the full parameter list to Process.Start()
            // Especially useful when the ProcessStartInfo instance is passed to Process.Start().
            if (_runtimeUtil.NetCore)
            {
                // The helper gives null when the property cannot be read or its value is not a
                // Collection<string>; that case and an empty list both keep the Arguments string.
                var argumentList = _processStartInfoHelper.GetArgumentList(psi);
                if (argumentList != null && argumentList.Count > 0)
                    arguments = string.Join(" ", argumentList);
            }

            // One trace is shared by all six notifications below, so it is built only once per
            // call.
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

            // Every rule gets the same three values, and they are called in this order: input
            // tracing, deserialization, chained commands, dangerous paths, backdoors, then path
            // traversal.
            _cmdInjectionRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
            _untrustedDeserializationRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
            _cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
            _cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
            _cmdInjectionCommandBackdoorsRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
            _pathTraversalFileSecurityBypassRule.OnCommandExecuted(psi.FileName, arguments, stackTrace);
        }
    }
}
