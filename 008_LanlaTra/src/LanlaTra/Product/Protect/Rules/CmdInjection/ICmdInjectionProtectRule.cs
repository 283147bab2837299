/*
 * Declares a configurable protect rule that is told when a command runs, through
 * OnCommandExecuted, with the executed file name, its arguments and the protect stack trace.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public interface ICmdInjectionProtectRule : IConfigurableProtectRule
    {
        void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
