/*
 * Builds a StartupContext from an OWIN app builder, using host properties and the Web API
 * configuration found among its registered middleware. TryCreate succeeds only when the app
 * builder and that configuration are both fully bound. It then collects the app name, startup
 * type, environment name, root path and executable path through the private helpers. The startup
 * type from GetAppData feeds GetRootPath, so that call order matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo;
using EvraRel.Reflection;

namespace LanlaTra.Owin
{
    public class OwinStartupContextFactory
    {
        public bool TryCreate(AppBuilderAccessor appBuilderAccessor, out StartupContext startupContext)
        {
            if (appBuilderAccessor.IsFullyBound)
            {
                if (TryGetHttpConfigurationAccessor(appBuilderAccessor, out var httpConfigurationAccessor))
                {
                    GetAppData(appBuilderAccessor, out var startupType, out var appName);
                    GetEnvironmentName(appBuilderAccessor, out var environmentName);
                    GetRootPath(startupType, out var rootPath);
                    GetEntryAssemblyLocation(out var serverExecutablePath);

                    startupContext = new StartupContext
                    {
                        ApplicationName = appName,
                        ApplicationRootPath = rootPath,
                        WebRootPath = rootPath,
                        VirtualRootPath = httpConfigurationAccessor.VirtualPath,
                        ServerExecutablePath = serverExecutablePath,
                        EnvironmentName = environmentName
                    };
                    return true;
                }
            }

            startupContext = null;
            return false;
        }

        internal static bool TryGetHttpConfigurationAccessor(AppBuilderAccessor appBuilderAccessor, out HttpConfigurationAccessor httpConfigurationAccessor)
        {
            var mw = appBuilderAccessor.Middleware;
            // Takes the first middleware entry whose argument array (Item3) holds exactly one
            // object whose runtime type full name matches the Web API options type, compared by
            // string rather than by type, and wraps it in an accessor; null when nothing matches.
            var q = mw.Select(t => new { t, t.Item3 }).SelectMany(t => t.Item3, (t, o) => new { t, o }).Select(t => new { t, typeName = t.o.GetType().FullName }).Where(t => t.t.t.Item3.Length == 1 && t.typeName == "System.Web.Http.Owin.HttpMessageHandlerOptions").Select(t => new HttpMessageHandlerOptionsAccessor(t.t.o)).FirstOrDefault();
            // The body runs at most once, because the update clears the variable and the break
            // exits, so every failed check falls through to the false result.
            for (var httpMessageHandlerOptionsAccessor = q; httpMessageHandlerOptionsAccessor != null; httpMessageHandlerOptionsAccessor = null)
            {
                // Each level (options, message handler, configuration) must be fully bound before
                // its members are read.
                if (httpMessageHandlerOptionsAccessor.IsFullyBound)
                {
                    var httpServerAccessor = httpMessageHandlerOptionsAccessor.MessageHandler;
                    if (httpServerAccessor.IsFullyBound)
                    {
                        var configurationAccessor = httpServerAccessor.Configuration;
                        if (configurationAccessor.IsFullyBound)
                        {
                            httpConfigurationAccessor = configurationAccessor;
                            return true;
                        }
                    }
                }

                break;
            }

            httpConfigurationAccessor = null;
            return false;
        }

        private static void GetAppData(AppBuilderAccessor appBuilderAccessor, out Type type, out string name)
        {
            if (appBuilderAccessor.IsFullyBound)
            {
                if (appBuilderAccessor.Properties.TryGetValue("host.AppName", out var obj) && obj is string str && str != null)
                {
                    // A resolvable type name yields its assembly's simple name, e.g. "Site" for
                    // assembly Site; otherwise the raw string is the name and type stays null.
                    type = Type.GetType(str);
                    if (type != null)
                    {
                        name = type.Assembly.GetName().Name;
                        return;
                    }

                    name = str;
                    return;
                }
            }

            // Fallback name is the parent of the current directory, e.g. C:\sites\Shop\bin gives
            // "Shop".
            name = Directory.GetParent(Directory.GetCurrentDirectory()).Name;
            type = null;
        }

        private static void GetEnvironmentName(AppBuilderAccessor appBuilderAccessor, out string name)
        {
            name = "production";
            if (appBuilderAccessor.IsFullyBound)
            {
                if (appBuilderAccessor.Properties.TryGetValue("host.AppMode", out var obj) && obj is string str && str != null)
                {
                    name = str;
                }
            }
        }

        private static void GetEntryAssemblyLocation(out string location)
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly returns null in some hosts, giving "Unknown"; a non-null assembly
            // can still yield null.
            location = entryAssembly != null ? GetAssemblyLocation(entryAssembly) : "Unknown";
        }

        private static void GetRootPath(Type startupType, out string path)
        {
            if (startupType != null)
            {
                // Without a startup type, or when its location yields null, the current directory
                // is used.
                if (GetAssemblyLocation(startupType.Assembly) is { } assemblyLocation)
                {
                    path = Path.GetDirectoryName(assemblyLocation);
                    return;
                }
            }

            path = Directory.GetCurrentDirectory();
        }

        private static string GetAssemblyLocation(Assembly assembly)
        {
            // A CodeBase containing an escaped space yields null, so callers take their fallbacks.
            if (!assembly.CodeBase.Contains("%20"))
            {
                try
                {
                    var builder = new UriBuilder(assembly.CodeBase);
                    return Path.GetFullPath(Uri.UnescapeDataString(builder.Path));
                }
                catch (Exception)
                {
                    // Parse or normalization failures also yield null rather than throwing.
                    return null;
                }
            }
            return null;
        }
    }
}
