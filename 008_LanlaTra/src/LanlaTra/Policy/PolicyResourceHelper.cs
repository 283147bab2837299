/*
 * Returns the text of one of two policy XML files embedded in this assembly. It picks the .NET
 * Core or .NET Framework version from a runtime flag read once when the helper is built.
 */
using System.IO;
using System.Reflection;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Policy
{
    public class PolicyResourceHelper : IPolicyResourceHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PolicyResourceHelper");
        private readonly bool _isNetCore;

        public PolicyResourceHelper(IRuntimeUtil runtimeUtil)
        {
            // Captured once, so every GetPolicyContent call on this instance picks the same
            // resource.
            _isNetCore = runtimeUtil.NetCore;
        }

        public string GetPolicyContent()
        {
            string xmlData;
            if (_isNetCore)
            {
                Logger.Trace(".NET Core was detected, retrieving the .NET Core policy.");
                xmlData = GetResourceData("LanlaTra.Policy.Resources.PolicyNetCore.xml");
            }
            else
            {
                Logger.Trace(".NET Framework was detected, retrieving the .NET Framework policy.");
                xmlData = GetResourceData("LanlaTra.Policy.Resources.Policy.xml");
            }

            return xmlData;
        }

        /// <summary>
        /// A missing resource is not thrown as an error: it logs a warning naming the resource and
        /// assembly, and it returns an empty string.
        /// </summary>
        private static string GetResourceData(string resourceName)
        {
            var assembly = typeof(PolicyResourceHelper).Assembly;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }

                Logger.Warn("Failed to read the embedded policy '" + resourceName + "' from '" + assembly.FullName + "'.");
            }

            return string.Empty;
        }
    }
}
