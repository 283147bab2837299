using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo;
using DalteNo.Logs.Logging;
using DalteNo.Utilities;

namespace LanlaTra.Protect.Resources
{
    /// <summary>
    /// Reads resource data from embedded assembly or local file.
    /// </summary>
    public class LocalResourceLoader : IResourceLoader
    {
        private readonly string _commonAssemblyDirectory;

        public LocalResourceLoader(IRuntimeUtil runtimeUtil)
        {
            _commonAssemblyDirectory = runtimeUtil.CommonAssemblyDirectory;
        }

        public string Load(string resourcePath, Assembly assemblyWithResource)
        {
            // A null path throws, while a missing file or resource returns an empty string
            // instead.
            if (resourcePath == null)
            {
                throw new ArgumentNullException(nameof(resourcePath));
            }

            // A null assembly means the path names a file on disk, not a manifest resource.
            if (assemblyWithResource == null)
            {
                return GetResourceFromFilePath(resourcePath);
            }

            return GetEmbeddedResourceFromAssembly(assemblyWithResource, resourcePath);
        }

        /// <summary>
        /// Returns the content of the first readable location in search order, or an empty string
        /// if none can be read.
        /// </summary>
        public string GetResourceFromFilePath(string path)
        {
            string result = string.Empty;
            // Each location is made absolute before the existence check, so relative candidates
            // resolve against the current working directory.
            foreach (string location in GetOverrideSearchLocations(path).Select(Path.GetFullPath))
            {
                if (File.Exists(location))
                {
                    // A read failure is logged and the loop goes on to the next location; only a
                    // successful read stops the search.
                    try
                    {
                        result = File.ReadAllText(location);
                        GlobalLogger.Info(() => "Successfully read override location [" + location + "] content.");
                        break;
                    }
                    catch (Exception e)
                    {
                        GlobalLogger.Error(e, "Could not load resource data from overriden property {0}.", location);
                    }
                }
                else
                {
                    GlobalLogger.Debug(() => "Override [" + location + "] does not exist. If available, a fallback location will be attempted.");
                }
            }

            // An empty file that exists and reads without error also triggers this warning,
            // because its content equals the empty result.
            if (result == string.Empty)
            {
                GlobalLogger.Warn("Failed to find [" + path + "] within any search path.");
            }

            return result;
        }

        /// <summary>
        /// The order here is the order of precedence: working directory, then application base
        /// directory, then the common assembly directory.
        /// </summary>
        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var locations = new List<string>();

            // If the override path is rooted, it is an absolute filepath and the working directory does not need to be considered.
            if (Path.IsPathRooted(overrideLocation))
            {
                // A rooted path gives exactly one candidate, so none of the fallback directories
                // are tried.
                locations.Add(overrideLocation);
                return locations;
            }

            // Search in the current working directory.  This will be where the Host application is located, typically.
            string currentDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(currentDirectory))
            {
                try
                {
                    // Path.Combine throws on illegal path characters; that candidate is then
                    // skipped silently and the others are still added.
                    locations.Add(Path.Combine(currentDirectory, overrideLocation));
                }
                catch
                {
                    // do not log
                }
            }

            // Search in the agent. This location is used when the Linux/Windows nuget packages are installed.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDirectory))
            {
                try
                {
                    locations.Add(Path.Combine(baseDirectory, overrideLocation));
                }
                catch
                {
                    // do not log
                }
            }

            // Search in the common directory.  This location is used when the customer is using .NET Core or later
            if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    locations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                }
                catch
                {
                    // do not log
                }
            }

            return locations;
        }

        /// <summary>
        /// A resource name that is not found gives an empty string rather than an exception, the
        /// same as a missing file.
        /// </summary>
        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            using (Stream stream = assemblyWithResource.GetManifestResourceStream(path))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
