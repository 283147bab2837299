using DalteNo.Utilities;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// For file opens that take two path arguments, checks each one separately with both rules.
    /// </summary>
    public class FileOpenTwoParamsEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenTwoParamsEnter(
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
                // Both arguments are needed; a call with only one is skipped entirely.
                if (context.ParamArray.Length > 1)
                {
                    string pathname = context.ParamArray[0].ToString();
                    string trimmedPathname = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(pathname);
                    _pathTraversalRule.OnFileOpened(pathname, trimmedPathname);
                    _fileSecurityBypassRule.OnFileOpened(pathname, trimmedPathname);
                    // The second argument is trimmed before the rules see it, so the two values
                    // passed for it match unless trimming a second time changes them.
                    string basename = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(context.ParamArray[1].ToString());
                    string trimmedBasename = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(basename);
                    _pathTraversalRule.OnFileOpened(basename, trimmedBasename);
                    _fileSecurityBypassRule.OnFileOpened(basename, trimmedBasename);
                }
            }
        }
    }
}
