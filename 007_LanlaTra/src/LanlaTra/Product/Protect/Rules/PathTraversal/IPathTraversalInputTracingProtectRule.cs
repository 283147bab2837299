/*
 * Contract for a rule that receives a file path with its resolved form, and exposes its protection
 * mode.
 */
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    public interface IPathTraversalInputTracingProtectRule
    {
        void OnResolvedPath(string filePath, string resolvedPath);
        ProtectionMode Mode { get; }
    }
}
