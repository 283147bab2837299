/*
 * Builds a StartupContext from an OWIN app builder and a Web API configuration accessor, and fails
 * with a null context unless both are fully bound. The app name and startup type come from the
 * builder's host.AppName property, and the environment comes from host.AppMode. The application
 * root comes from the startup type's assembly location, and the server path comes from the entry
 * assembly. When a source is missing, each step falls back to the working directory, "production"
 * or "Unknown".
 */
using DalteNo;
using System;
using System.IO;
using System.Reflection;
using LanlaTra.Owin.Reflection;

namespace LanlaTra.Owin.Factories
{
    public class OwinStartupContextFactory
    {
        public bool TryCreate(AppBuilderAccessor appBuilderAccessor, HttpConfigurationAccessor httpConfigurationAccessor, out StartupContext startupContext)
        {
            if (appBuilderAccessor.IsFullyBound && httpConfigurationAccessor.IsFullyBound)
            {
                // DecodeAppStartup must run first, because the startup type it finds, or null, is
                // what DecodeStartupType uses to locate the application root.
                DecodeAppStartup(appBuilderAccessor, out var reflectedStartupType, out var appName);
                DecodeAppMode(appBuilderAccessor, out var appMode);
                DecodeStartupType(reflectedStartupType, out var applicationRootPath);
                DetectServer(out var serverPhysicalPath);

                // WebRootPath is given the same folder as ApplicationRootPath.
                startupContext = new StartupContext
                {
                    ApplicationName = appName,
                    ApplicationRootPath = applicationRootPath,
                    WebRootPath = applicationRootPath,
                    VirtualRootPath = httpConfigurationAccessor.VirtualPath,
                    ServerExecutablePath = serverPhysicalPath,
                    EnvironmentName = appMode,
                };

                return true;
            }

            startupContext = null;
            return false;
        }

        private static void DecodeAppStartup(
            AppBuilderAccessor appBuilder,
            out Type reflectedStartupType,
            out string appName)
        {
            if (appBuilder.IsFullyBound &&
                appBuilder.Properties.TryGetValue("host.AppName", out var appNameObject) &&
                appNameObject is string appNameString)
            {
                // host.AppName is read as a type name. For example, "Shop.Startup, Shop" resolves
                // to a type in assembly Shop and the name becomes "Shop", while a string that
                // names no loadable type is kept as the name itself.
                reflectedStartupType = Type.GetType(appNameString);
                if (reflectedStartupType != null)
                {
                    appName = reflectedStartupType.Assembly.GetName().Name;
                    return;
                }

                appName = appNameString;
                return;
            }

            // Without a string host.AppName, the parent folder of the working directory names the
            // app, so C:\sites\shop\bin gives "shop". A drive root has no parent, so the root's
            // own name is used.
            DirectoryInfo potentialParentDirectory = Directory.GetParent(Directory.GetCurrentDirectory());
            if (potentialParentDirectory != null)
            {
                appName = potentialParentDirectory.Name;
            }
            else
            {
                var currentDirInfo = new DirectoryInfo(Directory.GetCurrentDirectory());
                appName = currentDirInfo.Name;
            }

            reflectedStartupType = null;
        }

        private static void DecodeAppMode(
            AppBuilderAccessor appBuilder,
            out string appMode)
        {
            appMode = "production";

            if (appBuilder.IsFullyBound &&
                appBuilder.Properties.TryGetValue("host.AppMode", out var mode) &&
                mode is string modeAsString)
            {
                appMode = modeAsString;
            }
        }

        private static void DecodeStartupType(Type reflectedStartupType, out string applicationRootPath)
        {
            if (reflectedStartupType != null)
            {
                var startupPhysicalPath = GetAssemblyPhysicalPath(reflectedStartupType.Assembly);
                if (startupPhysicalPath != null)
                {
                    applicationRootPath = Path.GetDirectoryName(startupPhysicalPath);
                    return;
                }
            }

            // Reached when there is no startup type or when its assembly path can't be worked out.
            applicationRootPath = Directory.GetCurrentDirectory();
        }

        private static void DetectServer(out string serverPhysicalPath)
        {
            var entry = Assembly.GetEntryAssembly();
            // When GetAssemblyPhysicalPath returns null, ServerExecutablePath ends up null rather
            // than "Unknown".
            serverPhysicalPath = entry != null
                ? GetAssemblyPhysicalPath(entry)
                : "Unknown";
        }

        private static string GetAssemblyPhysicalPath(Assembly assembly)
        {
            // A CodeBase holding an escaped space yields null, which sends callers to their
            // fallbacks.
            if (assembly.CodeBase.Contains("%20"))
            {
                return null;
            }

            try
            {
                var builder = new UriBuilder(assembly.CodeBase);
                return Path.GetFullPath(Uri.UnescapeDataString(builder.Path));
            }
            catch
            {
                // we will fallback to another approach to reading the website path
            }

            return null;
        }
    }
}
