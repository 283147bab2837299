/*
 * Reads text embedded in an assembly as a manifest resource, either as a list of lines or as one
 * string. A missing resource gives an empty result by default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalteNo.Utilities
{
    public static class ResourceUtil
    {
        /// <summary>
        /// Lines starting with '#' are dropped as comments; a '#' after leading spaces does not
        /// count. Empty lines are kept.
        /// </summary>
        public static List<string> GetResourceDataLines(Assembly assembly, string resourceName, bool throwOnMissing = false)
        {
            var results = new List<string>();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (!line.StartsWith("#"))
                            {
                                results.Add(line);
                            }
                        }
                    }
                }
                else if (throwOnMissing)
                {
                    // Thrown only when the caller asked for it; otherwise a missing resource gives
                    // an empty list.
                    throw new Exception("Could not find resource " + resourceName + " in assembly " + assembly.FullName);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the whole resource text, or an empty string if it is missing, so callers cannot
        /// tell a missing resource from an empty one.
        /// </summary>
        public static string GetResourceDataAll(Assembly assembly, string resourceName)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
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
