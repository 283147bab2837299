/*
 * Reports a path-resolution call's string input and string result to the input-tracing rule as a
 * pair, and only while that rule is in monitoring mode.
 */
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <inheritdoc />
    public class PathResolutionHandler : IProtectAfterEventHandler
    {
        private readonly IPathTraversalInputTracingProtectRule _rule;

        public PathResolutionHandler(IPathTraversalInputTracingProtectRule rule)
        {
            _rule = rule;
        }

        /// <inheritdoc />
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // In any other mode this handler reports nothing.
            if (_rule.Mode != DalteNo.TeamServerMessages.ProtectionMode.MONITORING) return;
            if (parameters.Length < 1) return;
            // `as string` yields null for non-string values, so a non-string or empty input ends
            // handling silently.
            var inputPath = parameters[0] as string;
            if (string.IsNullOrEmpty(inputPath)) return;
            // The same applies to the result.
            var outputPath = retObject as string;
            if (string.IsNullOrEmpty(outputPath)) return;
            _rule.OnResolvedPath(inputPath, outputPath);
        }
    }
}
