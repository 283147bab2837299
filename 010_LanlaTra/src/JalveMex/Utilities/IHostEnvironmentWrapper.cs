using Microsoft.Extensions.FileProviders;

namespace JalveMex.Utilities
{
    /// <summary>
    /// Provides environment information about a hosting environment including its web root file
    /// provider, web root path, content root path, application name, and current environment name.
    /// </summary>
    public interface IHostEnvironmentWrapper
    {
        /// <summary>
        /// Serves files from the web root that WebRootPath names.
        /// </summary>
        IFileProvider WebRootFileProvider { get; }
        string WebRootPath { get; }
        /// <summary>
        /// Root folder for application content, which is separate from WebRootPath.
        /// </summary>
        string ContentRootPath { get; }
        string ApplicationName { get; }
        string EnvironmentName { get; }
    }
}
