/*
 * Declares a configurable rule told when a file is opened, with its raw and trimmed path, and when
 * a path is resolved.
 */
namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    public interface IPathTraversalInputTracingProtectRule : IConfigurableProtectRule
    {
        void OnFileOpened(string filePath, string trimmedPath);
        void OnResolvedPath(string filePath, string resolvedPath);
    }
}
