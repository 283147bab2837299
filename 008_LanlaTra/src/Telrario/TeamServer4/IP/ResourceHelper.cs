/*
 * Loads the text of one of two policy XML files embedded in this assembly, picking the .NET Core
 * variant or the standard one from a flag and logging which was chosen.
 */
using System.IO;
using System.ServiceProcess;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer4.Requests;
using Telrario.TeamServer4.Services;
using DryIoc;

namespace Telrario.TeamServer4.IP
{
    public static class ResourceHelper
    {
        public static string GetPolicyContent(bool netCore)
        {
            if (netCore)
            {
                Logging.LogVerbose("Retrieving .NET Core policy file");
                return Embed("Telrario.TeamServer4.policyNetCore.xml");
            }

            Logging.LogVerbose("Retrieving standard policy file");
            return Embed("Telrario.TeamServer4.policy.xml");
        }

        private static string Embed(string name)
        {
            using var stream = typeof(ResourceHelper).Assembly.GetManifestResourceStream(name);
            // A null stream means no resource has that exact name, so the caller gets an empty
            // string rather than an exception.
            if (stream != null)
            {
                using var stringReader = new StreamReader(stream);
                return stringReader.ReadToEnd();
            }

            return string.Empty;
        }
    }
}
