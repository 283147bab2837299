/*
 * Hooks the entry of a file-open call and reports its first argument to two path traversal rules.
 * The argument is turned into a string with ToString and trimmed with
 * PathUtil.TrimWhiteSpaceAndSuperfluousCharacters. Both the raw and the trimmed forms go to
 * OnFileOpened on the input tracing rule first, then on the file security bypass rule.
 */
using DalteNo.Utilities;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    public class FileOpenEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenEnter(
            PathTraversalInputTracingProtectRule pathTraversalRule,
            PathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule
        )
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            if (context.ParamArray != null)
            {
                // A null or empty argument array reports nothing, and arguments after the first
                // are ignored.
                if (context.ParamArray.Length > 0) 
                {
                    string fullPathForFile = context.ParamArray[0].ToString();
                    string trimmedFullPathForFile = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(fullPathForFile);
                    _pathTraversalRule.OnFileOpened(fullPathForFile, trimmedFullPathForFile);
                    _fileSecurityBypassRule.OnFileOpened(fullPathForFile, trimmedFullPathForFile);
                }
            }
        }
    }
}
