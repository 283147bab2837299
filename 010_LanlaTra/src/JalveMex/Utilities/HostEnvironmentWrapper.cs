/*
 * Copies an IWebHostEnvironment's web root file provider, web root and content root paths,
 * application name and environment name into a wrapper with getter-only properties. The wrapper is
 * exposed through the IHostEnvironmentWrapper interface.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace JalveMex.Utilities
{
  /// <summary>
  /// Creates a new IHostEnvironmentWrapper from a given ASP.NET IWebHostEnvironment.
  /// </summary>
  public static class HostEnvironmentWrapperFactory
    {
    /// <summary>
    /// Reads the five properties once, at call time, so later changes to hostingEnv are not
    /// reflected, and a null hostingEnv throws here.
    /// </summary>
    public static IHostEnvironmentWrapper Create(IWebHostEnvironment hostingEnv) => new HostEnvironmentWrapper(
            webRootFileProvider: hostingEnv.WebRootFileProvider,
            webRootPath: hostingEnv.WebRootPath,
            contentRootPath: hostingEnv.ContentRootPath,
            applicationName: hostingEnv.ApplicationName,
            environmentName: hostingEnv.EnvironmentName);
    }

    /// <summary>
    /// Wrapper for an ASP.NET Core <see cref="IWebHostEnvironment"/>.
    /// </summary>
    public class HostEnvironmentWrapper : IHostEnvironmentWrapper
    {
    /// <summary>
    /// These properties are getter-only, so their values are fixed after construction.
    /// </summary>
    public Microsoft.Extensions.FileProviders.IFileProvider WebRootFileProvider { get; }
    public string WebRootPath { get; }
    public string ContentRootPath { get; }
    public string ApplicationName { get; }
    public string EnvironmentName { get; }

    /// <summary>
    /// Stores the arguments as given, with no null checks.
    /// </summary>
    public HostEnvironmentWrapper(Microsoft.Extensions.FileProviders.IFileProvider webRootFileProvider, string webRootPath, string contentRootPath, string applicationName, string environmentName)
    {
      WebRootFileProvider = webRootFileProvider;
      WebRootPath = webRootPath;
      ContentRootPath = contentRootPath;
      ApplicationName = applicationName;
      EnvironmentName = environmentName;
    }
  }
}
