/*
 * Reads one of two embedded policy XML resources from this assembly, picking it by the netCore
 * flag, and returns the whole text.
 */
using System.IO;
using System.Reflection;
using DalteNo.Logs;

namespace Telrario.TeamServer.IP
{
    public static class ResourceHelper
    {
        public static string GetPolicyContent(bool netCore)
        {
            string policyText;
            if (netCore)
            {
                Logging.LogVerbose("Retrieving .NET Core policy file");
                policyText = GetResourceData("Telrario.TeamServer.policyNetCore.xml");
            }
            else
            {
                Logging.LogVerbose("Retrieving standard policy file");
                policyText = GetResourceData("Telrario.TeamServer.policy.xml");
            }            
            return policyText;
        }

        private static string GetResourceData(string resourceName)
        {
            // Resources are looked up in the assembly that defines this class, so the names passed
            // in must exactly match the names embedded there.
            var assembly = typeof(ResourceHelper).GetTypeInfo().Assembly;
            using (Stream resource = assembly.GetManifestResourceStream(resourceName))
            {
                if (resource != null)
                {
                    using (StreamReader reader = new StreamReader(resource))
                    {
                        return reader.ReadToEnd();
                    }
                }
                // A missing resource yields an empty string rather than an exception.
                return string.Empty;
            }
        }
    }
}
