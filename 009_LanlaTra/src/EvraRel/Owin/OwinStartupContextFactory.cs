/*
 * Builds a StartupContext describing the Owin-hosted application, but only when the app builder is
 * bound and its middleware list holds a Web API message handler whose HTTP configuration can be
 * reached. TryCreate is the entry point: it first locates that configuration, then fills the rest
 * from host properties, the entry assembly and the current directory. Application name and type
 * come from the "host.AppName" property, and that type's assembly location gives the web root. The
 * environment name comes from "host.AppMode", defaulting to "production". GetAssemblyPath is
 * shared by the web root and process path lookups, and returns null when it cannot produce a path.
 */
using System;
using System.Linq;
using System.Reflection;

using DalteNo;
using EvraRel.Reflection;

namespace EvraRel.Owin
{
    /// <summary>
    /// Encapsulates the logic for creating the <see cref="StartupContext"/> from the
    /// details of running inside an Owin application
    /// </summary>
    public class OwinStartupContextFactory
    {
        /// <summary>
        /// Creates a <see cref="StartupContext"/> from the details of running
        /// inside an Owin application
        /// </summary>
        public bool TryCreate(AppBuilderAccessor appBuilderAccessor, out StartupContext startupContext)
        {
            // Both checks must pass, because VirtualRootPath is read from the HTTP configuration;
            // without a reachable Web API configuration no context is built at all.
            if (appBuilderAccessor.IsFullyBound && TryGetHttpConfigurationAccessor(appBuilderAccessor, out var httpConfigurationAccessor))
            {
                GetHostDetails(appBuilderAccessor, out var appType, out var appName);
                GetEnvironmentName(appBuilderAccessor, out var envName);
                // appType comes from GetHostDetails; when it is null the web root falls back to
                // the current directory. ApplicationRootPath and WebRootPath below receive this
                // same value.
                GetWebApplicationDetails(appType, out var webRootPath);
                GetProcessName(out var procName);

                startupContext = new StartupContext
                {
                    ApplicationName = appName,
                    ApplicationRootPath = webRootPath,
                    WebRootPath = webRootPath,
                    VirtualRootPath = httpConfigurationAccessor.VirtualPath,
                    ServerExecutablePath = procName,
                    EnvironmentName = envName
                };

                return true;
            }

            // The out parameter must be assigned on failure, so callers should check the return
            // value before using it.
            startupContext = null;

            return false;
        }

        private static bool TryGetHttpConfigurationAccessor(
            AppBuilderAccessor appBuilderAccessor,
            out HttpConfigurationAccessor httpConfigurationAccessor
            )
        {
            // Flattens every registration's argument array (Item3) into one sequence, keeps only
            // registrations with exactly one argument whose runtime type full name is the Web API
            // options type, and wraps the first match. For example, a registration with arguments
            // [options] matches, while one with [options, other] is skipped.
            var httpMessageHandlerOptionsAccessor = appBuilderAccessor
                .Middleware
                .Select(m => new { MiddlewarePayload = m, MiddlewaresArgs = m.Item3 })
                .SelectMany(
                    m => m.MiddlewaresArgs,
                    (m, ma) => new { m.MiddlewarePayload, MiddlewaresArg = ma, }
                )
                .Select(
                    m => new { m.MiddlewarePayload, m.MiddlewaresArg, MiddlewaresArgsTypeFullName = m.MiddlewaresArg.GetType().FullName }
                )
                .Where(
                    m =>
                        m.MiddlewarePayload.Item3.Length == 1 &&
                        m.MiddlewaresArgsTypeFullName == "System.Web.Http.Owin.HttpMessageHandlerOptions"
                )
                .Select(m => new HttpMessageHandlerOptionsAccessor(m.MiddlewaresArg))
                .FirstOrDefault();

            // Walks options to MessageHandler to Configuration, requiring each accessor to be
            // bound; the "is var" patterns always succeed and only name the intermediate values.
            if
            (
                httpMessageHandlerOptionsAccessor != null &&
                httpMessageHandlerOptionsAccessor.IsFullyBound &&
                httpMessageHandlerOptionsAccessor.MessageHandler is var httpServerAccessor &&
                httpServerAccessor.IsFullyBound &&
                httpServerAccessor.Configuration is var configurationAccessor &&
                configurationAccessor.IsFullyBound
            )
            {
                httpConfigurationAccessor = configurationAccessor;

                return true;
            }

            httpConfigurationAccessor = null;

            return false;
        }

        private static void GetHostDetails(AppBuilderAccessor appBuilderAccessor, out Type appType, out string appName)
        {
            if (appBuilderAccessor.IsFullyBound)
            {
                // The property is treated as a type name. If Type.GetType resolves it, the name is
                // that type's assembly simple name; otherwise the raw string itself is used.
                if (appBuilderAccessor.Properties.TryGetValue("host.AppName", out var hostAppName) && hostAppName is string hostAppNameString)
                {
                    appType = Type.GetType(hostAppNameString, false);

                    if (appType != null)
                    {
                        appName = appType.Assembly.GetName().Name;
                    }
                    else
                    {
                        appName = hostAppNameString;
                    }

                    return;
                }
            }

            // Fallback when the property is missing or not a string: the name of the current
            // directory's parent, so C:\sites\Shop\bin gives "Shop".
            appName = System.IO.Directory.GetParent(Environment.CurrentDirectory).Name;
            appType = null;
        }

        private static void GetEnvironmentName(AppBuilderAccessor appBuilderAccessor, out string envName)
        {
            const string defaultEnv = "production";
            // Kept when "host.AppMode" is absent or not a string.
            envName = defaultEnv;

            if (appBuilderAccessor.IsFullyBound)
            {
                if (appBuilderAccessor.Properties.TryGetValue("host.AppMode", out var hostAppMode) && hostAppMode is string hostAppModeString)
                {
                    envName = hostAppModeString;
                }
            }
        }

        private static void GetProcessName(out string procName)
        {
            var assembly = Assembly.GetEntryAssembly();

            // GetEntryAssembly returns null when the process was started from unmanaged code.
            // GetAssemblyPath can also return null, so procName may be null.
            procName = assembly != null ? GetAssemblyPath(assembly) : "Unknown";
        }

        private static void GetWebApplicationDetails(Type appType, out string webRootPath)
        {
            if (appType != null && GetAssemblyPath(appType.Assembly) is string assemblyPath)
            {
                // The directory holding the assembly file, so C:\app\bin\Web.dll gives C:\app\bin.
                webRootPath = System.IO.Path.GetDirectoryName(assemblyPath);

                return;
            }

            webRootPath = Environment.CurrentDirectory;
        }

        private static string GetAssemblyPath(Assembly assembly)
        {
            //Loading from GAC will return a path with spaces escaped to %20
            if (!assembly.CodeBase.Contains("%20"))
            {
                try
                {
                    // CodeBase is a file URI; its escaped path is unescaped and then normalized
                    // into a full local path.
                    var assemblyUriBuilder = new UriBuilder(assembly.CodeBase);

                    return System.IO.Path.GetFullPath(Uri.UnescapeDataString(assemblyUriBuilder.Path));
                }
                catch
                {
                    //Ignore
                }
            }

            // Reached when the code base contains "%20" or when parsing throws, and callers treat
            // null as having no path.
            return null;
        }
    }
}
