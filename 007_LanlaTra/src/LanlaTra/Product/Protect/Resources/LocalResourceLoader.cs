namespace LanlaTra.Product.Protect.Resources {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using DalteNo.Logs;
    using DalteNo.Utilities;
    using NLog;

    /// <summary>
    /// Provides the ability for the Protect subsystem to load pattern and keyword data from:
    ///   1. the embedded resources of a given assembly
    ///   2. external file within the working, application or Telrario common assembly directory
    /// </summary>
    public class LocalResourceLoader : IResourceLoader {
        /// <summary>
        /// Log output from this class is tagged with the "LocalResourceLoader" logger name.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("LocalResourceLoader");

        private readonly string _commonAssemblyDirectory;

        public LocalResourceLoader(IRuntimeUtil runtimeUtil) {
            _commonAssemblyDirectory = runtimeUtil.CommonAssemblyDirectory;
        }

        /// <summary>
        /// Loads the requested resource from the provided assembly (if given) or the common directory
        /// </summary>
        /// <param name="resourcePath">The local path to the resource</param>
        /// <param name="assemblyWithResource">The assembly with resource data, or null to indicate use of the Telrario Common assembly directory</param>
        /// <returns>The loaded resource or an empty string if not found</returns>
        public string Load(string resourcePath, Assembly assemblyWithResource) {
            // A null assembly selects the file-system branch, so only the path itself must be
            // non-null.
            if (resourcePath == null) throw new ArgumentNullException(nameof(resourcePath));
            return (assemblyWithResource == null) ?
                GetResourceFromFilePath(resourcePath) :
                GetEmbeddedResourceFromAssembly(assemblyWithResource, resourcePath);
        }

        /// <summary>
        /// Loads the Telrario resource file from the provided path
        ///
        /// If the path is fully qualified, only that location is checked; otherwise the path is
        /// tried relative to the working, application and common assembly directories in turn.
        /// 
        /// If none is found, an empty string will be returned.
        /// </summary>
        /// <param name="path">Relative location to search for requested Telrario resource file</param>
        /// <returns>Loaded resource data, or an empty string</returns>
        public string GetResourceFromFilePath(string path) {
            // Empty string doubles as the "not found" result, so a file that exists but is empty
            // looks the same as a missing one to callers.
            var resource = string.Empty;
            // Candidates are tried in order (working, application, then common directory) and the
            // first readable file wins; a read failure logs and falls through to the next
            // candidate.
            foreach (var location in GetOverrideSearchLocations(path).Select(Path.GetFullPath)) {
                if (File.Exists(location)) {
                    try {
                        resource = File.ReadAllText(location);
                        Logger.Info(() => $"Successfully read override location [{location}] content.");
                        break;
                    }
                    catch (Exception e) {
                        Logger.Error(e, "Could not load resource data from overriden property {0}.", location);
                    }
                    // Skips the "does not exist" debug message after a failed read, since the file
                    // did exist.
                    continue;
                }
                Logger.Debug(() => $"Override [{location}] does not exist. If available, a fallback location will be attempted.");
            }
            // Warns both when nothing was found and when every found file was empty or failed to
            // read.
            if (resource == string.Empty) Logger.Warn($"Failed to find [{path}] within any search path.");

            return resource;
        }

        /// <summary>
        /// For testing purposes and loading overrides, provide a list of the possible locations to search for the provided location.
        /// 
        /// Handles fully qualified paths, and/or creates combinations of working, application,
        /// and Telrario.NET common assembly directories if not fully qualified.
        /// </summary>
        /// <param name="overrideLocation">The location to create search paths for</param>
        /// <returns>An enumerable list of possible full paths (or close to it)</returns>
        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation) {
            var possibleLocations = new List<string>();

            // A rooted path yields a single candidate; a relative path yields up to three, one per
            // non-empty base directory.
            if (!Path.IsPathRooted(overrideLocation)) {
                // If this is not already an absolutely qualified path, build up at least combinations of application paths
                if (!string.IsNullOrEmpty(Directory.GetCurrentDirectory())) {
                    // Path.Combine throws on invalid path characters; swallowing it drops only
                    // this candidate instead of aborting the whole search.
                    try { possibleLocations.Add(Path.Combine(Directory.GetCurrentDirectory(), overrideLocation)); }
                    catch { } // safely ignore
                }

                if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory)) {
                    try { possibleLocations.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, overrideLocation)); }
                    catch { } // safely ignore
                }

                // The common directory comes from the runtime utility at construction and may be
                // null or empty, in which case it is not searched.
                if (!string.IsNullOrEmpty(_commonAssemblyDirectory)) {
                    try { possibleLocations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation)); }
                    catch { } // safely ignore
                }
            } else {
                possibleLocations.Add(overrideLocation); // this path is already fully qualified, only need to do this one
            }

            return possibleLocations;
        }

        /// <summary>
        /// Loads the content at a location within an embedded assembly
        /// </summary>
        /// <param name="assemblyWithResource">The assembly containing the embedded resource</param>
        /// <param name="path">The path within the embedded resource in <see cref="assemblyWithResource"/> to load from</param>
        /// <returns>The read data from within the embedded resource location.</returns>
        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path) {
            // GetManifestResourceStream returns null when the name is not an embedded resource,
            // which is mapped to an empty string like a missing file.
            using (var stream = assemblyWithResource.GetManifestResourceStream(path)) {
                if (stream != null) {
                    using (var reader = new StreamReader(stream)) {
                        return reader.ReadToEnd();
                    }
                }
                return string.Empty;
            }
        }
    }
}
