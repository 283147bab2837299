using DalteNo;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Shared;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    /// <summary>
    /// Method-enter hook for Process.Start. It forwards the program name and the argument string to
    /// six protect rules, all with the same stack trace.
    /// </summary>
    public class ProcessStartEnter : IMethodEnter
    {
        /// <summary>
        /// <see cref="ICmdInjectionProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly ICmdInjectionProtectRule _cmdInjectionRule;

        /// <summary>
        /// <see cref="ICmdInjectionProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticChainedCommandsRule;

        /// <summary>
        /// <see cref="ICmdInjectionProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly ICmdInjectionProtectRule _cmdInjectionSemanticDangerousPathsRule;

        /// <summary>
        /// <see cref="ICmdInjectionProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly ICmdInjectionProtectRule _cmdInjectionCommandBackdoorsRule;

        /// <summary>
        /// <see cref="IPathTraversalSemanticFileSecurityBypassProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalFileSecurityBypassRule;

        /// <summary>
        /// <see cref="IUntrustedDeserializationProtectRule"/> to use when event occurs.
        /// </summary>
        private readonly IUntrustedDeserializationProtectRule _untrustedDeserializationRule;

        /// <summary>
        /// <see cref="IProcessStartInfoHelper"/>
        /// </summary>
        private readonly IProcessStartInfoHelper _processStartInfoHelper;

        /// <summary>
        /// <see cref="IRuntimeUtil"/> used to determine runtime and version
        /// </summary>
        private readonly IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// <see cref="IStackTraceProvider"/> used to generate the stack trace of the event.
        /// </summary>
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>
        /// Every dependency is stored as given. Enter reads Mode on all six rules and calls each of
        /// them, so none of them may be null.
        /// </summary>
        public ProcessStartEnter(ICmdInjectionProtectRule cmdInjectionRule,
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
            // Only Process instances are handled. Any other target is ignored without error.
            var processObj = context.ThisObject as Process;
            if (processObj == null)
            {
                return;
            }

            ProcessStartInfo startInfo = processObj.StartInfo;
            if (startInfo == null)
            {
                return;
            }

            // Check if any rule is on
            if (_cmdInjectionRule.Mode == ProtectionMode.OFF &&
                _cmdInjectionCommandBackdoorsRule.Mode == ProtectionMode.OFF
                && _cmdInjectionSemanticChainedCommandsRule.Mode == ProtectionMode.OFF
                && _cmdInjectionSemanticDangerousPathsRule.Mode == ProtectionMode.OFF
                && _pathTraversalFileSecurityBypassRule.Mode == ProtectionMode.OFF
                && _untrustedDeserializationRule.Mode == ProtectionMode.OFF)
            {
                // Returning here when all six rules are OFF also skips the stack trace. That trace
                // is otherwise built once below and shared by every rule.
                return;
            }

            // if ArgumentList was used then try to build argument string
            string arguments = startInfo.Arguments;
            // On .NET Core the arguments may be held only in ArgumentList, which leaves Arguments
            // empty. The rules would then see no arguments at all.
            if (_runtimeUtil.NetCore)
            {
                // ProcessStartInfo on .NET Framework has no ArgumentList, so the list is read
                // through the helper.
                ICollection<string> argumentsList = _processStartInfoHelper.GetArgumentList(startInfo);
                if (argumentsList != null && argumentsList.Count > 0)
                {
                    // Items are joined with single spaces and without quoting. ["-c", "ls -la"]
                    // becomes "-c ls -la". A null or empty list keeps the Arguments value.
                    arguments = string.Join(" ", argumentsList);
                }
            }

            // Protect
            IReadOnlyList<DalteNo.TeamServerMessages.ApplicationActivity.ProtectionRuleSampleStackTraceElement> stackTrace =
                _stackTraceProvider.GenerateProtectStackTrace();

            // For the _cmdInjectionRule
            _cmdInjectionRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);

            // For the _untrustedDeserializationRule
            _untrustedDeserializationRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);

            // For the _cmdInjectionSemanticChainedCommandsRule
            _cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);

            // For the _cmdInjectionSemanticDangerousPathsRule
            _cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);

            // For the _cmdInjectionCommandBackdoorsRule
            _cmdInjectionCommandBackdoorsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);

            // For the _pathTraversalFileSecurityBypassRule
            _pathTraversalFileSecurityBypassRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
        }
    }
}
