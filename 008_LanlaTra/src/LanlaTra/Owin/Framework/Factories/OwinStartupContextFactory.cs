/*
 * Builds a StartupContext for an OWIN-hosted app from its app builder properties, the Web API
 * configuration, the current directory and the entry assembly. TryCreate succeeds only when both
 * accessors are fully bound. The decode helpers run in a fixed order because the startup type
 * found from host.AppName feeds the root-path lookup. Each helper falls back to a default rather
 * than failing, so a bound pair always yields a context.
 */
using DalteNo;
using LanlaTra.Owin.Reflection;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Owin.Framework.Factories
{
    public class OwinStartupContextFactory
    {
        public bool TryCreate(AppBuilderAccessor appBuilderAccessor, HttpConfigurationAccessor httpConfigurationAccessor, out StartupContext startupContext)
        {
            if (appBuilderAccessor.IsFullyBound && httpConfigurationAccessor.IsFullyBound)
            {
                DecodeAppStartup(appBuilderAccessor, out var reflectedStartupType, out var appName);
                DecodeAppMode(appBuilderAccessor, out var environmentName);
                DecodeStartupType(reflectedStartupType, out var applicationRootPath);
                DetectServer(out var serverExecutablePath);

                // The application root path is also reported as the web root, while the virtual
                // root comes from the Web API configuration.
                startupContext = new StartupContext
                {
                    ApplicationName = appName,
                    ApplicationRootPath = applicationRootPath,
                    WebRootPath = applicationRootPath,
                    VirtualRootPath = httpConfigurationAccessor.VirtualPath,
                    ServerExecutablePath = serverExecutablePath,
                    EnvironmentName = environmentName
                };

                return true;
            }

            startupContext = null;
            return false;
        }

        private static void DecodeAppStartup(AppBuilderAccessor appBuilder, out Type reflectedStartupType, out string appName)
        {
            if (appBuilder.IsFullyBound
                && appBuilder.Properties.TryGetValue("host.AppName", out var appNameObject)
                && appNameObject is string appNameString)
            {
                // Type.GetType resolves the string only if it is assembly-qualified or names a
                // type in the calling or core assembly; otherwise it returns null and the raw
                // string becomes the app name.
                reflectedStartupType = Type.GetType(appNameString);

                // If name was unique enough to map to a type get the assembly name from there,
                // otherwise we can just use the appName as the assembly name.
                if (reflectedStartupType != null)
                {
                    appName = reflectedStartupType.Assembly.GetName().Name;
                }
                else
                {
                    appName = appNameString;
                }

                return;
            }

            // Without a usable host.AppName, the name is taken from the parent of the current
            // directory, e.g. /apps/site/bin gives site; with no parent, the current directory's
            // own name is used.
            var parentDirectory = Directory.GetParent(Directory.GetCurrentDirectory());
            if (parentDirectory != null)
            {
                appName = parentDirectory.Name;
            }
            else
            {
                var directoryInfo = new DirectoryInfo(Directory.GetCurrentDirectory());
                appName = directoryInfo.Name;
            }

            reflectedStartupType = null;
        }

        private static void DecodeAppMode(AppBuilderAccessor appBuilder, out string appMode)
        {
            const string appModeDefault = "production";

            if (appBuilder.IsFullyBound
                && appBuilder.Properties.TryGetValue("host.AppMode", out var appModeObject)
                && appModeObject is string appModeString)
            {
                if (appModeString != null)
                {
                    appMode = appModeString;
                    return;
                }
            }

            // A missing or non-string host.AppMode leaves the production default.
            appMode = appModeDefault;
        }

        private static void DecodeStartupType(Type reflectedStartupType, out string applicationRootPath)
        {
            if (reflectedStartupType != null)
            {
                var physicalPath = GetAssemblyPhysicalPath(reflectedStartupType.Assembly);
                if (physicalPath != null)
                {
                    // The root is the folder that holds the startup type's assembly file.
                    applicationRootPath = Path.GetDirectoryName(physicalPath);
                    return;
                }
            }

            // Reached when no startup type was resolved or its assembly location could not be
            // turned into a file path.
            applicationRootPath = Directory.GetCurrentDirectory();
        }

        private static void DetectServer(out string serverPhysicalPath)
        {
            var assembly = Assembly.GetEntryAssembly();
            // Assembly.GetEntryAssembly returns null when the process was started from unmanaged
            // code, and the path is then reported as Unknown; a null from GetAssemblyPhysicalPath
            // is passed through as is.
            serverPhysicalPath = assembly != null ? GetAssemblyPhysicalPath(assembly) : "Unknown";
        }

        private static string GetAssemblyPhysicalPath(Assembly assembly)
        {
            // A code base holding an encoded space is not converted and gives null, so
            // DecodeStartupType falls back to the current directory.
            if (assembly.CodeBase.Contains("%20"))
                return null;

            try
            {
                // Assemly.CodeBase preserves the case of the file system, so we don't need to do our own adjustments here. It just has the wrong URI prefix.
                var uriBuilder = new UriBuilder(assembly.CodeBase);
                // The Path part of the file URI is still percent-escaped, so it is unescaped
                // before Path.GetFullPath normalises it.
                var path = Uri.UnescapeDataString(uriBuilder.Path);
                return Path.GetFullPath(path);
            }
            catch (Exception)
            {
                // don't need to do anything
            }

            // Malformed URIs and invalid paths are swallowed by the catch, so the caller sees null
            // instead of an exception.
            return null;
        }
    }
}
