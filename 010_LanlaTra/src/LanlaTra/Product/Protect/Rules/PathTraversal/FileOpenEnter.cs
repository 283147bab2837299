using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <inheritdoc />
    public class FileOpenEnter : IMethodEnter
    {
        private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileOpenEnter"/> class.
        /// </summary>
        /// <param name="pathTraversalRule">The path traversal input tracing rule.</param>
        /// <param name="fileSecurityBypassRule">The file security bypass rule.</param>
        public FileOpenEnter(IPathTraversalInputTracingProtectRule pathTraversalRule, IPathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        /// <inheritdoc />
        public void Enter(ref DataflowContext context)
        {
            // Only the first parameter is examined; every path through the loop body ends with a
            // break, so it runs at most once.
            for (var index = 0; index < context.ParamArray.Length; index++)
            {
                // Intentionally breaking out of the for loop after the first param.
                var param = context.ParamArray[0];
                if (param == null)
                {
                    break;
                }

                // The path is the parameter's string form, and the normalized path strips
                // whitespace and superfluous characters from it.
                var path = param.ToString();
                var normalizedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(path);

                // Both the raw and normalized paths must be non-empty; otherwise neither rule is
                // notified.
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(normalizedPath))
                {
                    break;
                }
                // Both rules receive the same raw and normalized pair, input tracing first and
                // then security bypass.
                _pathTraversalRule.OnFileOpened(path, normalizedPath);
                _fileSecurityBypassRule.OnFileOpened(path, normalizedPath);
                break;
            }
        }
    }
}
