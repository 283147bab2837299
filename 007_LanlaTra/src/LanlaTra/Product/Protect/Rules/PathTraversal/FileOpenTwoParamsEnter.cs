using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Utilities;
using System;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// Rule pre handler for file reads
    /// </summary>
    public class FileOpenTwoParamsEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenTwoParamsEnter(PathTraversalInputTracingProtectRule pathTraversalRule,
                                      PathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        /// <summary>
        /// Check the first two parameters of a file operation for directory traversal vulnerability attacks.
        /// </summary>
        public void Enter(ref DataFlowContext context)
        {
            // Both parameters must be present even when only the first is usable; shorter arrays
            // report nothing.
            if (context.ParamArray == null || context.ParamArray.Length < 2)
            {
                return;
            }
            var firstParam = context.ParamArray[0];

            // A null first argument is skipped but the second is still checked, so each path is
            // reported on its own.
            if (firstParam != null)
            {
                var path = firstParam.ToString();

                var resolvedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(path);

                _pathTraversalRule.OnFileOpened(path, resolvedPath);
                _fileSecurityBypassRule.OnFileOpened(path, resolvedPath);
            }

            var secondParam = context.ParamArray[1];
            if (secondParam == null)
            {
                return;
            }

            // Like the first argument, the second is reported as given for the original, and
            // trimmed for the resolved path.
            var secondPath = secondParam.ToString();

            var secondResolvedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(secondPath);

            _pathTraversalRule.OnFileOpened(secondPath, secondResolvedPath);
            _fileSecurityBypassRule.OnFileOpened(secondPath, secondResolvedPath);
        }
    }
}
