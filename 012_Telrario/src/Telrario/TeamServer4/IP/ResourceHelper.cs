/*
 * Reads one of two embedded XML policy resources from this assembly as text, choosing by a .NET
 * Core flag and yielding an empty string when the resource is absent.
 */
using System.IO;
using DalteNo.Logs;

namespace Telrario.TeamServer4.IP
{
    /// <summary>
    /// Loads the resources
    /// </summary>
    public static class ResourceHelper
    {
        public static string GetPolicyContent(bool netCore)
        {
            string policyContent;
            if (netCore)
            {
                Logging.LogVerbose("Retrieving .NET Core policy file");
                // Resource names include the default namespace prefix, so renaming the namespace
                // or folder changes them.
                policyContent = GetResourceData("Telrario.TeamServer4.policyNetCore.xml");
            }
            else
            {
                Logging.LogVerbose("Retrieving standard policy file");
                policyContent = GetResourceData("Telrario.TeamServer4.policy.xml");
            }

            return policyContent;
        }

        private static string GetResourceData(string resourceName)
        {
            var assembly = typeof(ResourceHelper).Assembly;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var r = new StreamReader(stream))
                    {
                        return r.ReadToEnd();
                    }
                }

                // A missing resource is not an error here; callers must handle the empty string.
                return string.Empty;
            }
        }
    }
}
