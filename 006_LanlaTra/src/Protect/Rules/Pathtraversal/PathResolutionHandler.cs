using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    public class PathResolutionHandler : LanlaTra.Protect.MethodEventHandlers.IProtectAfterEventHandler
    {
        private readonly IPathTraversalInputTracingProtectRule _rule;

        public PathResolutionHandler(IPathTraversalInputTracingProtectRule rule)
        {
            _rule = rule;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Only monitoring mode acts on resolved paths, the one mode in which the rule matches
            // them; every other mode leaves this handler inert.
            if (_rule.Mode != ProtectionMode.MONITORING)
            {
                return;
            }

            if (parameters.Length < 1)
            {
                return;
            }

            // The first argument is the unresolved input and the return value is the resolved
            // path; both must be non-empty strings or nothing is reported.
            string input = parameters[0] as string;
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            string output = retObject as string;
            if (string.IsNullOrEmpty(output))
            {
                return;
            }

            _rule.OnResolvedPath(input, output);
        }
    }
}
