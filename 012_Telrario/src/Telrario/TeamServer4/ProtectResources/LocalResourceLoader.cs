/*
 * Resolves an override config property to text. The property's value is read as a manifest
 * resource name when an assembly is supplied, and as a file path otherwise. A rooted path is tried
 * only as given; a relative one is tried against the current directory, the application base
 * directory and the directory passed at construction, in that order, and the first readable file
 * wins. Null means the property is unset, and an empty string means no resource or file was found
 * or the content was empty.
 */
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telrario.TeamServer4.ProtectResources
{
    public class LocalResourceLoader : IResourceLoader
    {
        /// <summary>
        /// Last base directory for relative override paths; skipped when null or empty.
        /// </summary>
        private readonly string _commonAssemblyDirectory;
        
        public LocalResourceLoader(string commonAssemblyDirectory)
        {
            _commonAssemblyDirectory = commonAssemblyDirectory;
        }

        /// <summary>
        /// Throws for a null property name; an unset or empty config value returns null before any
        /// lookup is tried.
        /// </summary>
        public string Load(IConfig config, string property, Assembly assemblyWithResource)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            
            var overriddenAssemblyPath = config.GetStringValue(property);
            if (String.IsNullOrEmpty(overriddenAssemblyPath))
            {
                return null;
            }
            // Whether an assembly is supplied decides how the value is read; with an assembly
            // there is no fallback to the file system.
            if (assemblyWithResource == null)
            {
                return GetResourceFromFilePath(overriddenAssemblyPath);
            }

            return GetEmbeddedResourceFromAssembly(assemblyWithResource, overriddenAssemblyPath);
        }

        private string GetResourceFromFilePath(string path)
        {
            // Starts as empty so a search that finds nothing returns empty rather than null.
            var resourceData = String.Empty;
            // Select is lazy, so each candidate is made absolute only as the loop reaches it.
            var searchLocations = GetOverrideSearchLocations(path).Select(x => Path.GetFullPath(x));
            foreach (var loc in searchLocations)
            {
                if (File.Exists(loc))
                {
                    try
                    {
                        // The first existing, readable file wins and later candidates are not
                        // checked.
                        resourceData = File.ReadAllText(loc);
                        Logging.LogInfo("Successfully read override location [{0}] content.", loc);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A read failure moves on to the next candidate without logging it as
                        // missing.
                        Logging.LogWarning("Could not load resource data from overriden property {0}. {1}", loc, ex);
                        continue;
                    }
                }

                Logging.LogDebug("Override ["+loc+"] does not exist. If available, a fallback location will be attempted.");
            }
            // Also true when a file was found but is empty, so that case logs this warning too.
            if(resourceData == String.Empty)
            {
                Logging.LogWarning("Failed to find ["+path+"] within any search path.");
            }
            return resourceData;
        }

        private IEnumerable<string> GetOverrideSearchLocations(string overrideLocation)
        {
            var searchLocations = new List<string>();
            // A rooted value such as "/opt/rules.json" is the only candidate; no base directory is
            // tried.
            if (Path.IsPathRooted(overrideLocation))
            {
                searchLocations.Add(overrideLocation);
                return searchLocations;
            }

            var currentWorkingDirectory = Directory.GetCurrentDirectory();
            if (!String.IsNullOrEmpty(currentWorkingDirectory))
            {
                try
                {
                    // Path.Combine can throw on a malformed value; the candidate is then left out
                    // and the search continues with the rest.
                    searchLocations.Add(Path.Combine(currentWorkingDirectory, overrideLocation));
                }
                catch { } // in case the path is funny
            }

            // get relative to app domain
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!String.IsNullOrEmpty(baseDirectory))
            {
                try
                {
                    searchLocations.Add(Path.Combine(baseDirectory, overrideLocation));
                }
                catch { } // in case the path is funny
            }

            // fallback relative to the Telrario DLL
            if (!String.IsNullOrEmpty(_commonAssemblyDirectory))
            {
                try
                {
                    // For example "/app/lib" with "rules/sql.json" gives
                    // "/app/lib/rules/sql.json".
                    searchLocations.Add(Path.Combine(_commonAssemblyDirectory, overrideLocation));
                }
                catch { } // in case the path is funny
            }
            return searchLocations;
        }

        private string GetEmbeddedResourceFromAssembly(Assembly assemblyWithResource, string path)
        {
            // Returns null when the assembly has no resource with exactly this name; the using
            // statement accepts null and the method returns an empty string.
            using (var stream = assemblyWithResource.GetManifestResourceStream(path))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                return string.Empty;
            }
        }
    }
}
