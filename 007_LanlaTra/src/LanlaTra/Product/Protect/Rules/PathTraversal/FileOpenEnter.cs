/*
 * Before a file open call runs, takes its first argument as the path, trims it with PathUtil and
 * reports the given and trimmed forms to two rules. Nothing is reported when the argument array is
 * null or empty.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Utilities;
using System;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// Rule pre handler for file reads
    /// </summary>
    public class FileOpenEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenEnter(PathTraversalInputTracingProtectRule pathTraversalRule,
                               PathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        /// <summary>
        /// Check for "File.Open(string path)" directory traversal vulnerability attacks
        /// </summary>
        public void Enter(ref DataFlowContext context)
        {
            // File.Open(string path)
            if (context.ParamArray?.Length > 0)
            {
                var path = context.ParamArray[0].ToString();

                // Only PathUtil's trimming is applied, and nothing here resolves the path against
                // a directory.
                var resolvedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(path);

                // Both rules get the same pair of values, and the input tracing rule is called
                // first.
                _pathTraversalRule.OnFileOpened(path, resolvedPath);
                _fileSecurityBypassRule.OnFileOpened(path, resolvedPath);
            }
        }
    }
}
