/*
 * Reads one of two XML policy resources embedded in this assembly and returns it as text, taking
 * the .NET Core variant when the flag is set. GetPolicyContent picks the resource name.
 * GetResourceData opens that manifest stream and reads it to the end.
 */
using DalteNo.Utilities;
using System.IO;
using System.Reflection;
using DalteNo.Logs;

namespace NordaRel.IP
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Gets the embedded policy file content
        /// </summary>
        public static string GetPolicyContent(bool netCore)
        {
            string result;
            if (netCore)
            {
                Logging.LogDebug("Retrieving .NET Core policy file");
                // Resource names are namespace-qualified, for example
                // "NordaRel.policyNetCore.xml", so renaming the namespace changes the lookup.
                result = GetResourceData($"{nameof(NordaRel)}.policyNetCore.xml");
            }
            else
            {
                Logging.LogDebug("Retrieving standard policy file");
                result = GetResourceData($"{nameof(NordaRel)}.policy.xml");
            }
            return result;
        }

        private static string GetResourceData(string resourceName)
        {
            Assembly assembly = typeof(ResourceHelper).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource gives an empty string rather than null, so callers cannot
                // tell an absent resource from an empty one.
                if (stream == null)
                {
                    return string.Empty;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
