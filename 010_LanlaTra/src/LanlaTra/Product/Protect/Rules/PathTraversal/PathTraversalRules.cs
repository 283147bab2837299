using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <summary>
    /// An alias for <see cref="IPathTraversalRule"/> that also incorporates passive analysis
    /// </summary>
    public interface IPathTraversalInputTracingProtectRule : IConfigurableProtectRule
    {
        /// <summary>
        /// Called immediately before the file is opened, before the path has been resolved to a physical/absolute path
        /// </summary>
        /// <param name="filePath">The path the file was opened with. This has had the dot-dot segments filtered out, but is otherwise <b>un</b> resolved</param>
        /// <param name="trimmedPath">The path the file was opened with. This path is solely to performs exclusion evaluation and is mostly used for tracing because the path is
        /// is not resolved to an absolute path. A similar method called <see cref="OnResolvedPath"/> is called after tracing to functionally protect against possible
        /// path traversal using an absolute path.</param>
        void OnFileOpened(string filePath, string trimmedPath);

        /// <summary>
        /// Called after the file is opened, after the path has been resolved to a physical/absolute path
        /// </summary>
        /// <param name="filePath">The path the file was opened with.</param>
        /// <param name="resolvedPath">The path the file was opened with. Unlike <paramref name="filePath"/>, this represents the absolute path.</param>
        void OnResolvedPath(string filePath, string resolvedPath);
    }

    /// <summary>
    /// An alias for <see cref="IPathTraversalRule"/> that observes Path Traversal attacks
    ///
    /// This rule differs from <see cref="IPathTraversalInputTracingProtectRule"/> in that it only acts on methods where it is semantically clear
    /// a file is being opened. <see cref="IPathTraversalInputTracingProtectRule"/> instead applies to a far broader range of methods, and is instead
    /// exhaustively enumerated.
    /// </summary>
    public interface IPathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
    {
        /// <summary>
        /// Called immediately before the file is opened, before the path has been resolved to a physical/absolute path
        /// </summary>
        /// <param name="filePath">The path the file was opened with. This has had the dot-dot segments filtered out, but is otherwise <b>un</b> resolved</param>
        /// <param name="trimmedPath">The path the file was opened with. This path is solely to performs exclusion evaluation and is mostly used for tracing because the path is
        /// is not resolved to an absolute path.</param>
        void OnFileOpened(string filePath, string trimmedPath);

        /// <summary>
        /// Called immediately before a command is issued
        /// </summary>
        /// <param name="fileName">The file that is being executed</param>
        /// <param name="arguments">The arguments the <paramref name="fileName"/> is being executed with</param>
        /// <param name="stack">The .NET Stack where this method was invoked</param>
        void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
