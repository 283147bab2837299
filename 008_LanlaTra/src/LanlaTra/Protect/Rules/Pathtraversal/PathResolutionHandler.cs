/*
 * After a hooked call returns, hands its first argument and string result to the path traversal
 * rule, only in monitoring mode and only when both strings are non-empty.
 */
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Protect.MethodEventHandlers;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    public class PathResolutionHandler : IProtectAfterEventHandler
    {
        private readonly IPathTraversalInputTracingProtectRule _rule;

        public PathResolutionHandler(IPathTraversalInputTracingProtectRule rule) { _rule = rule; }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Every mode other than MONITORING skips reporting.
            if (_rule.Mode != ProtectionMode.MONITORING)
            {
                return;
            }

            if (parameters.Length < 1)
            {
                return;
            }
            string inputPath = parameters[0] as string;
            if (string.IsNullOrEmpty(inputPath))
            {
                return;
            }
            // retObject is the hooked call's return value; a non-string becomes null and is
            // ignored.
            string resolvedPath = retObject as string;
            if (string.IsNullOrEmpty(resolvedPath))
            {
                return;
            }
            _rule.OnResolvedPath(inputPath, resolvedPath);
        }
    }
}
