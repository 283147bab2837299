/*
 * Turns an override property from configuration into text. With no assembly, the configured value
 * is treated as a file path; with an assembly, it is a manifest resource name inside that
 * assembly. A relative file path is tried against the current directory, the application base
 * directory and the common assembly directory, in that order, and the first file read wins. An
 * unset property gives null, while a missing resource or file gives an empty string.
 */
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NordaRel.ProtectResources
{
    public class LocalResourceLoader : IResourceLoader
    {
        /// <summary>
        /// Third and last fallback directory for relative override paths; may be null or empty.
        /// </summary>
        private readonly string _commonAssemblyDirectory;

        public LocalResourceLoader(string commonAssemblyDirectory)
        {
            _commonAssemblyDirectory = commonAssemblyDirectory;
        }

        public string Load(IConfig config, string property, Assembly assemblyWithResource)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            var envPath = config.GetStringValue(property);
            // An unset or empty property returns null before any file or assembly is touched.
            if (string.IsNullOrEmpty(envPath))
            {
                return null;
            }
            if (assemblyWithResource == null)
            {
                return GetResourceFromFilePath(envPath);
            }
            return GetEmbeddedResourceFromAssembly(assemblyWithResource, envPath);
        }

        private string GetResourceFromFilePath(string path)
        {
            // Starts empty, so when no location yields data the empty string is what gets
            // returned.
            var resourceData = string.Empty;

            // Look in the paths we have
            var searchPaths = GetOverrideSearchLocations(path)
                .Select(Path.GetFullPath); // converts to full paths for a file system check

            // Return the first location we get the data from
            foreach (var overridePath in searchPaths)
            {
                // A missing file is only logged at debug level. A file that exists but cannot be
                // read is logged as a warning, and the search moves on to the next location.
                if (File.Exists(overridePath))
                {
                    try
                    {
                        resourceData = File.ReadAllText(overridePath);
                        Logging.LogInfo("Successfully read override location [{0}] content.", overridePath);
                        // Stopping at the first successful read means a later location never
                        // overrides an earlier one.
                        break;
                    }
                    catch (Exception e)
                    {
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", overridePath, e);
                    }
                }
                else
                {
                    Logging.LogDebug("Override [" + overridePath + "] does not exist. If available, a fallback location will be attempted.");
                }
            }
            // An existing but empty file also reaches this warning, because it leaves resourceData
            // empty.
            if (resourceData == string.Empty)
            {
                Logging.LogWarning("Failed to find [" + path + "] within any search path.");
            }
            return resourceData;
        }

        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var locations = new List<string>();
            // A rooted path is the only candidate, and no fallback directories are tried.
            if (Path.IsPathRooted(overrideLocation))
            {
                locations.Add(overrideLocation);
                return locations;
            }

            var currentDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(currentDirectory))
            {
                // Path.Combine can throw on invalid path characters; in that case this location is
                // simply left out.
                try
                {
                    locations.Add(Path.Combine(currentDirectory, overrideLocation));
                }
                catch
                {
                }
            }

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDirectory))
            {
                try
                {
                    locations.Add(Path.Combine(baseDirectory, overrideLocation));
                }
                catch
                {
                }
            }

            // When this directory is unset, only the current and base directories are searched.
            if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    locations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                }
                catch
                {
                }
            }
            return locations;
        }

        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            // Here the configured value is a manifest resource name, not a file path; an absent
            // resource gives an empty string.
            using (var stream = assemblyWithResource.GetManifestResourceStream(path))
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
