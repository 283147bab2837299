using DalteNo.Utilities;
namespace DalteNo.Protect.Resources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using DalteNo.Logs;
    using DalteNo.Utilities;

    /// <summary>
    /// A resource loader that loads from the local filesystem or embedded assembly information.
    /// </summary>
    public class LocalResourceLoader : IResourceLoader
    {
        /// <summary>
        /// This value is read once, at construction. It is the last fallback folder searched for
        /// relative paths.
        /// </summary>
        private readonly string _commonAssemblyDirectory;

        /// <summary>
        /// Constructs a LocalResourceLoader.
        /// </summary>
        /// <param name="runtimeUtil">The <see cref="IRuntimeUtil"/> to use.</param>
        public LocalResourceLoader(IRuntimeUtil runtimeUtil)
        {
            _commonAssemblyDirectory = runtimeUtil.CommonAssemblyDirectory;
        }

        /// <summary>
        /// Attempts to load a specific resource either from the local file system or a provided embedded assembly.
        /// </summary>
        /// <param name="resourcePath">The path to find the resource at.</param>
        /// <param name="assemblyWithResource">The embedded resource, if available. If null, the local filesystem will be used.</param>
        /// <returns>The resource, if found, else empty.</returns>
        public string Load(string resourcePath, Assembly assemblyWithResource)
        {
            // A null path throws, whereas a path that points to no resource returns an empty
            // string.
            if (resourcePath == null)
            {
                throw new ArgumentNullException(nameof(resourcePath));
            }

            // A null assembly selects the file system. Otherwise the path is treated as a manifest
            // resource name.
            if (assemblyWithResource == null)
            {
                return GetResourceFromFilePath(resourcePath);
            }

            return GetEmbeddedResourceFromAssembly(assemblyWithResource, resourcePath);
        }

        /// <summary>
        /// Attempts to get a resource from the current agent's file path.
        /// </summary>
        /// <param name="path">The path to seek the resource from.</param>
        /// <returns>The resource from file, if able to find. If not, <see cref="string.Empty"/>.</returns>
        public string GetResourceFromFilePath(string path)
        {
            var overrideLocations = GetOverrideSearchLocations(path)
                .Select(Path.GetFullPath);
            var fileData = string.Empty;

            // Candidates are tried in order, and the first file that is read successfully wins. A
            // file that exists but cannot be read is logged, and the next location is tried.
            foreach (var location in overrideLocations)
            {
                if (File.Exists(location))
                {
                    try
                    {
                        fileData = File.ReadAllText(location);
                        Logging.LogInfo(() => "Successfully read override location [" + location + "] content.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", location, ex);
                    }
                }
                else
                {
                    Logging.LogDebug(() => "Override [" + location + "] does not exist. If available, a fallback location will be attempted.");
                }
            }

            // An empty string means no location could be read. An existing but empty file produces
            // the same result and the same warning.
            if (fileData == string.Empty)
            {
                Logging.LogWarning("Failed to find [" + path + "] within any search path.");
            }

            return fileData;
        }

        /// <summary>
        /// Attempts to find the overrides in the various locations, returning a list of full paths.
        /// </summary>
        /// <param name="overrideLocation">The location being searched for. Could be a full path or a partial path.</param>
        /// <returns>A list of partial paths that each behave as the given override.</returns>
        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var locations = new List<string>();
            // A relative path is tried against, in order, the current directory, the app domain
            // base directory and the common assembly directory. For example,
            // "sql-injection\keywords.json" with base "C:\app\" gives
            // "C:\app\sql-injection\keywords.json". A rooted path is the only candidate.
            if (!Path.IsPathRooted(overrideLocation))
            {
                // Standard search path
                {
                    var currentDirectory = Directory.GetCurrentDirectory();
                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        // Path.Combine throws on invalid path characters. Such a folder is
                        // skipped, so the remaining folders are still searched.
                        try
                        {
                            locations.Add(Path.Combine(currentDirectory, overrideLocation));
                        }
                        catch
                        {
                            // Suppress and just continue
                        }
                    }
                }

                {
                    // The current directory and the base directory can differ, for instance under
                    // a hosting process, which is why both are searched.
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    if (!string.IsNullOrEmpty(baseDir))
                    {
                        try
                        {
                            locations.Add(Path.Combine(baseDir, overrideLocation));
                        }
                        catch
                        {
                            // Suppress and just continue
                        }
                    }
                }

                {
                    if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
                    {
                        try
                        {
                            locations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                        }
                        catch
                        {
                            // Suppress and just continue
                        }
                    }
                }
            }
            else
            {
                locations.Add(overrideLocation);
            }

            return locations;
        }

        /// <summary>
        /// Gets an embedded resource from the given assembly.
        /// </summary>
        /// <param name="assemblyWithResource">The assembly with the resource embedded.</param>
        /// <param name="path">The path to the resource within the assembly.</param>
        /// <returns>The raw data in the resource, if found, else empty.</returns>
        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            // GetManifestResourceStream returns null when the assembly has no resource with
            // exactly this name, which is a case-sensitive match. In that case an empty string is
            // returned.
            using (var stream = assemblyWithResource.GetManifestResourceStream(path))
            {
                if (stream != null)
                {
                    // StreamReader detects the encoding from a byte order mark and otherwise reads
                    // the text as UTF-8.
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return string.Empty;
        }
    }
}
