/*
 * Resolves an override named by a configuration property to its text. The property's value is
 * treated as a manifest resource name inside a given assembly. When no assembly is given, it is
 * treated as a file path that is tried against a sequence of base directories until one file is
 * read. Absence is signalled two ways: null when the property is unset, and an empty string when
 * no file or resource was found; the loaders in this namespace test both with IsNullOrEmpty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace Telrario.TeamServer4.ProtectResources
{
    public class LocalResourceLoader : IResourceLoader
    {
        readonly string _commonAssemblyDirectory;

        public LocalResourceLoader(string commonAssemblyDirectory)
        {
            _commonAssemblyDirectory = commonAssemblyDirectory;
        }

        public string Load(IConfiguration config, string property, Assembly assemblyWithResource)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            // The configuration value is the path or resource name itself, not the content.
            var overridePath = config.GetStringValue(property);
            if (string.IsNullOrEmpty(overridePath))
            {
                return null;
            }

            // Supplying an assembly disables file lookup entirely, so a missing resource returns
            // empty without trying the file system.
            return assemblyWithResource == null
                ? GetLocalResourceLocationContents(overridePath)
                : GetResourceAssemblyContents(assemblyWithResource, overridePath);
        }

        private string GetLocalResourceLocationContents(string location)
        {
            var contents = string.Empty;
            // Candidates are normalised with Path.GetFullPath and tried in order, and the first
            // existing file that reads successfully wins.
            foreach (var path in GetSearchLocationPaths(location).Select(Path.GetFullPath))
            {
                if (File.Exists(path))
                {
                    try
                    {
                        contents = File.ReadAllText(path);
                        Logging.LogInfo(() => "Successfully read override location [" + path + "] content.");

                        // Stopping at the first successful read means later directories are
                        // ignored even if the file read was empty; that case still reaches the
                        // warning below because contents remains empty.
                        break;
                    }
                    catch (Exception e)
                    {
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", path, e);
                        // Could not read the file, move onto the next search path.
                    }
                }
                else
                {
                    Logging.LogDebug(() => "Override [" + path + "] does not exist. If available, a fallback location will be attempted.");
                }
            }

            if (contents == string.Empty)
            {
                // If we get here: we didn't find any files or none of the files we found were readable.
                Logging.LogWarning("Failed to find [" + location + "] within any search path.");
            }

            return contents;
        }

        /// <summary>
        /// Generates a list of possible full paths for a patterns/keywords file, depending on the value set in the .dll.config
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetSearchLocationPaths(string location)
        {
            //  If the given path was absolute, that's the only possible file to check
            var paths = new System.Collections.Generic.List<string>();
            if (Path.IsPathRooted(location))
            {
                paths.Add(location);
                return paths;
            }

            // Relative locations are resolved against up to three bases in priority order: the
            // working directory, the application base directory, then the directory given at
            // construction. For example, "rules/sql.json" with a working directory of /app yields
            // /app/rules/sql.json as the first candidate.
            var currentDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(currentDirectory))
            {
                try
                {
                    // Current working directory path may be a weird IIS/appcmd.exe path, try appending the new path
                    paths.Add(Path.Combine(currentDirectory, location));
                }
                catch { }
            }

            var currentAppDomainBase = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(currentAppDomainBase))
            {
                // An exception from Path.Combine, such as for invalid path characters, just drops
                // this candidate and the remaining bases are still tried.
                try
                {
                    paths.Add(Path.Combine(currentAppDomainBase, location));
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    paths.Add(Path.Combine(_commonAssemblyDirectory, location));
                }
                catch
                {
                }
            }

            return paths;
        }

        private string GetResourceAssemblyContents(Assembly assembly, string resourceName)
        {
            // The resource name must match a name in the assembly's manifest exactly; no path
            // search or partial matching is done here.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
