/*
 * Handles file-open calls that take two paths, such as a source and a destination. Each of the
 * first two arguments is converted to a string and trimmed, then passed to the input-tracing rule
 * and the semantic bypass rule. The first path is fully handled before the second.
 */
namespace LanlaTra.Protect.Rules.Pathtraversal
{
    using LanlaTra.Sensors.DataFlow;
    using DalteNo.Utilities;
    using MethodEventHandlers;

    public class FileOpenTwoParamsEnter : IMethodEnter
    {
        private readonly PathTraversalInputTracingProtectRule _pathTraversalRule;
        private readonly PathTraversalSemanticFileSecurityBypassProtectRule _fileSecurityBypassRule;

        public FileOpenTwoParamsEnter(PathTraversalInputTracingProtectRule pathTraversalRule, PathTraversalSemanticFileSecurityBypassProtectRule fileSecurityBypassRule)
        {
            _pathTraversalRule = pathTraversalRule;
            _fileSecurityBypassRule = fileSecurityBypassRule;
        }

        public void Enter(ref DataFlowContext context)
        {
            // Requires at least two arguments. With exactly one argument, or a null array, neither
            // path is checked, and any arguments after the second are ignored.
            if (1 < context.ParamArray?.Length)
            {
                var file1 = context.ParamArray[0].ToString();
                var target1 = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(file1);
                _pathTraversalRule.OnFileOpened(file1, target1);
                _fileSecurityBypassRule.OnFileOpened(file1, target1);

                // The second path goes through the same steps as the first, so both rules see it
                // as a separate file-open event.
                var file2 = context.ParamArray[1].ToString();
                var target2 = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(file2);
                _pathTraversalRule.OnFileOpened(file2, target2);
                _fileSecurityBypassRule.OnFileOpened(file2, target2);
            }
        }
    }
}
