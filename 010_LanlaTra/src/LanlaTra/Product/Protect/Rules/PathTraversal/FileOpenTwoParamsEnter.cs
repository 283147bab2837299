/*
 * Passes the first two arguments of an intercepted two-argument file-open call to both
 * path-traversal rules. Each non-null argument is turned into a string and cleaned, and the raw
 * and cleaned forms go as a pair to the input-tracing rule and then to the file-security-bypass
 * rule.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Utilities;
using System;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    public class FileOpenTwoParamsEnter : IMethodEnter
    {
        private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule
            _fileSecurityBypassRule;

        public FileOpenTwoParamsEnter(
            IPathTraversalInputTracingProtectRule pathTraversalRule,
            IPathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        /// <inheritdoc />
        public void Enter(ref DataflowContext context)
        {
            var op0 = "";
            var op0ws = "";
            var op1ws = "";

            // With a null array or fewer than two arguments, nothing is reported, not even
            // argument 0.
            if (context.ParamArray == null || context.ParamArray.Length < 2) return;
            if (context.ParamArray[0] is object op_0 && op_0 != null)
            {
                op0 = op_0.ToString();
                op0ws = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(op0);
                // Either form being non-empty is enough, so an argument that cleans down to an
                // empty string is still reported with its raw value.
                if (!string.IsNullOrEmpty(op0) || !string.IsNullOrEmpty(op0ws))
                {
                    _pathTraversalRule.OnFileOpened(op0, op0ws);
                    _fileSecurityBypassRule.OnFileOpened(op0, op0ws);
                }
            }
            // Argument 1 is checked on its own, so a null argument 0 does not stop it from being
            // reported.
            if (context.ParamArray[1] is object op_1 && op_1 != null)
            {
                // Like argument 0, the raw value is passed on as given beside its cleaned form.
                var op1 = op_1.ToString();
                op1ws = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(op1);

                if (!string.IsNullOrEmpty(op1) || !string.IsNullOrEmpty(op1ws))
                {
                    _pathTraversalRule.OnFileOpened(op1, op1ws);
                    _fileSecurityBypassRule.OnFileOpened(op1, op1ws);
                }
            }
        }
    }
}
