/*
 * Resolves a config property to override content, reading either a file from disk or a manifest
 * resource from an assembly. Load takes the property's value as a name. With no assembly, the name
 * is a file tried in the paths from GetSearchPaths, stopping at the first file that reads. With an
 * assembly, the name is a manifest resource name. An unset property yields null, while a name that
 * finds nothing yields an empty string; the callers shown test both with IsNullOrEmpty.
 */
namespace Telrario.TeamServer4.ProtectResources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Utilities;

    public class LocalResourceLoader : IResourceLoader
    {
        /// <summary>
        /// Last fallback directory for relative file names; it is skipped when null or empty.
        /// </summary>
        private readonly string commonAssemblyDirectory;

        public LocalResourceLoader(string commonAssemblyDirectory)
            => this.commonAssemblyDirectory = commonAssemblyDirectory;

        public string Load(IConfiguration config, string property, Assembly assemblyWithResource)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            string onPremKeywords = config.GetStringValue(property);
            // An unset property means no override, so neither the disk nor the assembly is
            // consulted.
            if (string.IsNullOrEmpty(onPremKeywords))
            {
                return null;
            }

            return assemblyWithResource == null
                ? LoadInfoLocal(onPremKeywords)
                : LoadInfo(assemblyWithResource, onPremKeywords);
        }

        string LoadInfoLocal(string jsonFile)
        {
            var info = string.Empty;

            // Paths are normalized with GetFullPath and tried in order; the break makes the first
            // successful read win.
            foreach (var path in GetSearchPaths(jsonFile).Select(Path.GetFullPath))
            {
                if (File.Exists(path))
                {
                    try
                    {
                        info = File.ReadAllText(path);
                        Logging.LogInfo(() => "Successfully read override location [" + path + "] content.");
                        break;
                    }
                    catch (Exception e)
                    {
                        // A failed read is logged, and the next search path is tried.
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", path, e);
                    }
                }
                else
                {
                    Logging.LogDebug(() => "Override [" + path + "] does not exist. If available, a fallback location will be attempted.");
                }
            }

            // Reached when no path existed or every read failed.
            if (info == string.Empty)
            {
                Logging.LogWarning($"Failed to find [{jsonFile}] within any search path.");
            }

            return info;

        }

        private IEnumerable<string> GetSearchPaths(string fileName)
        {
            var paths = new List<string>();
            var isPathRooted = Path.IsPathRooted(fileName);
            // The body always returns, so this loop runs at most once and acts as an if for
            // relative names.
            while (!isPathRooted)
            {
                // For a relative name such as 'rules.json', candidates are built under the current
                // directory first, then the app domain base directory, then
                // commonAssemblyDirectory.
                var currentDirectory = Directory.GetCurrentDirectory();
                if (!string.IsNullOrEmpty(currentDirectory))
                {
                    // A Combine that throws just drops that one candidate; the others are still
                    // tried.
                    try
                    {
                        paths.Add(Path.Combine(currentDirectory, fileName));
                    }
                    catch
                    {
                        // ignored
                    }
                }

                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDirectory))
                {
                    try
                    {
                        paths.Add(Path.Combine(baseDirectory, fileName));
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if (!string.IsNullOrEmpty(commonAssemblyDirectory))
                {
                    try
                    {
                        paths.Add(Path.Combine(commonAssemblyDirectory, fileName));
                    }
                    catch
                    {
                        // ignored
                    }
                }

                return paths;
            }

            // if fileName contains a root folder, no concatenation is needed and only a single path remains. 

            paths.Add(fileName);
            return paths;


        }

        string LoadInfo(Assembly assm, string resourceName)
        {
            using (Stream info = assm.GetManifestResourceStream(resourceName))
            {
                if (info != null)
                {
                    using (var reader = new StreamReader(info))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            // A resource name the assembly doesn't contain gives a null stream and ends here with
            // an empty string.
            return string.Empty;
        }
    }
}
