/*
 * After Path.GetFullPath returns, hands its string argument and its resolved result to the rule's
 * OnResolvedPath.
 */
using DalteNo.Logs;
using LanlaTra.Product.Protect.Api.Features;
using LanlaTra.Product.Protect.MethodEventHandlers;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    public class PathResolutionHandler : IProtectAfterEventHandler
    {
        private readonly IPathTraversalInputTracingProtectRule _rule;

        public PathResolutionHandler(IPathTraversalInputTracingProtectRule rule)
        {
            _rule = rule;
        }

        /// <summary>
        /// This function runs after "Path.GetFullPath(string path)" which returns a full resolved path.
        /// </summary>
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Reporting happens only while the rule's mode is MONITORING.
            if (_rule.Mode != Common.TeamServerMessages.AppCreate.ProtectionMode.MONITORING)
            {
                return;
            }

            // The path argument is expected at index 0, so an empty array ends the handler.
            if (parameters.Length < 1)
            {
                return;
            }

            if (!(parameters[0] is string originalPath) || string.IsNullOrEmpty(originalPath))
            {
                return;
            }

            // GetFullPath can only return a string value
            if (!(retObject is string resolvedPath) || string.IsNullOrEmpty(resolvedPath))
            {
                return;
            }

            // For example, "..\a.txt" passed in and "C:\a.txt" returned reach the rule as that
            // pair; a null or empty value on either side returns earlier.
            _rule.OnResolvedPath(originalPath, resolvedPath);
        }
    }
}
