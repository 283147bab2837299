/*
 * Forwards the path argument of an intercepted file-open call to both path traversal rules. When
 * the call has at least one argument, the first argument's string form and a copy trimmed by
 * PathUtil are passed to the input-tracing rule first and then to the semantic bypass rule.
 */
namespace LanlaTra.Protect.Rules.Pathtraversal
{
    using LanlaTra.Sensors.DataFlow;
    using DalteNo.Utilities;
    using MethodEventHandlers;

    public class FileOpenEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenEnter(PathTraversalInputTracingProtectRule pathTraversalRule, PathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            // With a null ParamArray the lifted comparison is null > 0, which is false, so calls
            // with no argument array or an empty one are skipped rather than throwing.
            if (context.ParamArray?.Length > 0)
            {
                var original = context.ParamArray[0].ToString();
                var targetValue = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(original);
                // Both the raw and the trimmed path are passed so that each rule can compare what
                // the caller supplied with its normalized form.
                _pathTraversalRule.OnFileOpened(original, targetValue);
                _fileSecurityBypassRule.OnFileOpened(original, targetValue);
            }
        }
    }
}
