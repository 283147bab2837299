/*
 * Hooks the entry of a file-open call that takes a path and a name, and reports each of its first
 * two arguments to two path traversal rules. Each argument is converted with ToString and trimmed
 * with PathUtil.TrimWhiteSpaceAndSuperfluousCharacters. The raw and trimmed forms go to the input
 * tracing rule and then to the file security bypass rule, so each rule gets two OnFileOpened calls
 * per entry.
 */
using DalteNo.Utilities;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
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
                // With fewer than two arguments, neither one is reported, even when the first one
                // is present.
                if (context.ParamArray.Length > 1)
                {
                    string pathname = context.ParamArray[0].ToString();
                    string trimmedPathname = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(pathname);
                    _pathTraversalRule.OnFileOpened(pathname, trimmedPathname);
                    _fileSecurityBypassRule.OnFileOpened(pathname, trimmedPathname);
                    // Like the first argument, the second is passed as given beside its trimmed form.
                    string basename = context.ParamArray[1].ToString();
                    string trimmedBasename = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(basename);
                    _pathTraversalRule.OnFileOpened(basename, trimmedBasename);
                    _fileSecurityBypassRule.OnFileOpened(basename, trimmedBasename);
                }
            }
        }
    }
}
