/*
 * Reads one of two XML policy files embedded as manifest resources in this assembly and returns
 * its text. A flag picks the .NET Core variant or the standard one, and a resource that cannot be
 * found yields an empty string rather than an exception.
 */
using System.IO;
using System.Reflection;
using DalteNo.Logs;

namespace Telrario.TeamServer4.IP
{
    public static class ResourceHelper
    {

        public static string GetPolicyContent(bool netCore)
        {
            string output;
            if (netCore)
            {
                Logging.LogVerbose("Retrieving .NET Core policy file");
                output = OpenPolicyFile("Telrario.TeamServer4.policyNetCore.xml");
            }
            else
            {
                Logging.LogVerbose("Retrieving standard policy file");
                output = OpenPolicyFile("Telrario.TeamServer4.policy.xml");
            }

            return output;
        }

        /// <summary>
        /// The argument must be the full, namespace-qualified manifest resource name, not a file
        /// system path.
        /// </summary>
        private static string OpenPolicyFile(string path)
        {
            // Open this assembly's policy file
            using (var stream = typeof(ResourceHelper).Assembly.GetManifestResourceStream(path))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            // Reached only when no resource matched the name, so callers must treat an empty
            // result as "no policy".
            return string.Empty;
        }
    }
}
