/*
 * Declares a configurable rule told when a file is opened, with its raw and trimmed path, and when
 * a command runs, with its file name, arguments and stack trace.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    public interface IPathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
    {
        void OnFileOpened(string filePath, string trimmedPath);
        void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
