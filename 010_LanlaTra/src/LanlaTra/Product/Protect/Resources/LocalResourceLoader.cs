/*
 * Reads a text resource either from disk or from an assembly's embedded manifest resources, and
 * returns an empty string when nothing is found. Load picks the source. With no assembly, it walks
 * candidate file paths built by GetOverrideSearchLocations and takes the first file that reads.
 * With an assembly, it reads the named manifest stream. The only instance state is the common
 * assembly directory, taken once from the runtime utility and used as the last file search root.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using DalteNo.Protect.Resources;

namespace LanlaTra.Product.Protect.Resources
{
    public class LocalResourceLoader : IResourceLoader
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("LocalResourceLoader");
        private readonly string _commonAssemblyDirectory;

        public LocalResourceLoader(IRuntimeUtil runtimeUtil)
        {
            // Read once at construction; a null or empty value just drops the last search root.
            _commonAssemblyDirectory = runtimeUtil.CommonAssemblyDirectory;
        }

        public string Load(string resourcePath, Assembly assemblyWithResource)
        {
            if (resourcePath == null)
            {
                throw new ArgumentNullException(nameof(resourcePath));
            }

            // With an assembly, the path is treated as an exact manifest resource name, not a file
            // path.
            return assemblyWithResource == null
                ? GetResourceFromFilePath(resourcePath)
                : GetEmbeddedResourceFromAssembly(assemblyWithResource, resourcePath);
        }

        public string GetResourceFromFilePath(string path)
        {
            var resourceContent = string.Empty;

            // Candidates are normalized and tried in order, so the first root holding the relative
            // path wins.
            foreach (var location in GetOverrideSearchLocations(path).Select(Path.GetFullPath))
            {
                if (File.Exists(location))
                {
                    try
                    {
                        resourceContent = File.ReadAllText(location);
                        Logger.Info(() => $"Successfully read override location [{location}] content.");

                        // The search stops at the first file that reads, even an empty one; an
                        // unreadable file is logged and the next candidate is tried.
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Could not load resource data from overriden property {0}.", location);
                    }
                }
                else
                {
                    Logger.Debug(() => $"Override [{location}] does not exist. If available, a fallback location will be attempted.");
                }
            }

            // An existing but empty file also reaches this warning, since both cases leave the
            // content empty.
            if (resourceContent == string.Empty)
            {
                Logger.Warn($"Failed to find [{path}] within any search path.");
            }

            return resourceContent;
        }

        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var searchLocations = new List<string>();

            // 1st search location honors complete path
            if (Path.IsPathRooted(overrideLocation))
            {
                // A rooted path is used alone, so no other root is consulted for it.
                searchLocations.Add(overrideLocation);
                return searchLocations;
            }

            // 2nd search location is current directory
            var currentDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(currentDirectory))
            {
                try
                {
                    // For example, 'rules/x.json' with current directory '/app' yields
                    // '/app/rules/x.json'; a path Path.Combine rejects is skipped instead of
                    // aborting the search.
                    searchLocations.Add(Path.Combine(currentDirectory, overrideLocation));
                }
                catch
                {
                    // vacuously swallow exceptions for paths
                }
            }

            // 3rd is base directory
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDirectory))
            {
                try
                {
                    searchLocations.Add(Path.Combine(baseDirectory, overrideLocation));
                }
                catch
                {
                    // vacuously swallow exceptions for paths
                }
            }

            // 4th is common assembly directory.
            if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    searchLocations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                }
                catch
                {
                    // vacuously swallow exceptions for paths
                }
            }

            return searchLocations;
        }

        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            using var stream = assemblyWithResource.GetManifestResourceStream(path);
            // GetManifestResourceStream returns null when no resource has exactly this name, which
            // becomes an empty string rather than an exception.
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }

            return string.Empty;
        }
    }
}
