/*
 * Loads a text resource either from the file system or from an assembly's manifest resources, and
 * returns an empty string when nothing is found. A null assembly selects the file route, which
 * tries candidate locations in order and returns the text of the first file that exists and can be
 * read. A relative path is tried against the current directory, then the application base
 * directory, then the configured common assembly directory. A rooted path is tried as is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;

namespace DalteNo.ProtectResources
{
    public class LocalResourceLoader : IResourceLoader
    {
        private readonly string _commonAssemblyDirectory;
        public LocalResourceLoader(string commonAssemblyDirectory)
        {
            _commonAssemblyDirectory = commonAssemblyDirectory;
        }

        public string Load(string resourcePath, Assembly assemblyWithResource)
        {
            if (resourcePath == null)
            {
                throw new ArgumentNullException(nameof(resourcePath));
            }

            if (assemblyWithResource == null)
            {
                return GetResourceFromFilePath(resourcePath);
            }

            return GetEmbeddedResourceFromAssembly(assemblyWithResource, resourcePath);
        }

        public string GetResourceFromFilePath(string path)
        {
            // Stays empty unless a read succeeds, so an existing but empty file is reported the
            // same way as a missing one.
            var content = string.Empty;

            // Select is lazy, so each candidate is normalized only when the loop reaches it, and
            // later candidates are not evaluated after the first success.
            var searchLocations = GetOverrideSearchLocations(path)
                .Select(Path.GetFullPath); // normalize path

            foreach (var location in searchLocations)
            {
                if (File.Exists(location))
                {
                    try
                    {
                        content = File.ReadAllText(location);
                        Logging.LogInfo(new NLog.LogMessageGenerator(() => {
                            return "Successfully read override location [" + location + "] content.";
                        }));
                        break;
                    }
                    catch (Exception e)
                    {
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", location, e);
                        // A file that exists but cannot be read is skipped and the next candidate
                        // is tried; continue also avoids the does-not-exist debug message.
                        continue;
                    }
                }

                Logging.LogDebug(new NLog.LogMessageGenerator(() => {
                    return "Override [" + location + "] does not exist. If available, a fallback location will be attempted.";
                }));
            }

            if(content == string.Empty)
            {
                // no resources found 
                Logging.LogWarning("Failed to find [" + path + "] within any search path.");
            }

            return content;
        }

        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var paths = new List<string>();

            // If OverridePattern is a fully rooted path, simply return that path
            if (Path.IsPathRooted(overrideLocation))
            {
                paths.Add(overrideLocation);
                return paths;
            }

            // If relative path, combine with valid base paths and return
            var currentDirectory = Directory.GetCurrentDirectory();
            // Each base directory is added only if it is non-empty, and a Path.Combine failure
            // just drops that candidate, so the list may hold zero to three entries.
            if (!string.IsNullOrEmpty(currentDirectory))
            {
                try
                {
                    paths.Add(Path.Combine(currentDirectory, overrideLocation));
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
                    paths.Add(Path.Combine(baseDirectory, overrideLocation));
                }
                catch
                {
                }
            }

            if (!string.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    paths.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                }
                catch
                {
                }
            }

            return paths;
        }

        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            // GetManifestResourceStream returns null when the assembly has no resource by that
            // exact name, which yields an empty string rather than an exception.
            using (var dataStream = assemblyWithResource.GetManifestResourceStream(path))
            {
                if (dataStream != null)
                {
                    using (var reader = new StreamReader(dataStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                return string.Empty;
            }
        }
    }
}
