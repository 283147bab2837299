/*
 * Returns the XML policy text embedded in this assembly. It picks the .NET Core or the .NET
 * Framework resource from a runtime flag that is read once, at construction. GetPolicyContent
 * chooses the resource name and GetResourceData loads it. A missing resource gives an empty string
 * and a warning rather than an exception.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PolicyResourceHelper));
        /// <summary>
        /// Copied once from the runtime util, so every later call returns the same policy resource.
        /// </summary>
        private readonly bool _isNetCore;

        public PolicyResourceHelper(IRuntimeUtil runtimeUtil)
        {
            this._isNetCore = runtimeUtil.NetCore;
        }

        public string GetPolicyContent()
        {
            if (this._isNetCore)
            {
                Logger.Trace(".NET Core was detected, retrieving the .NET Core policy.");
                return GetResourceData("LanlaTra.Policy.Resources.PolicyNetCore.xml");
            }

            Logger.Trace(".NET Framework was detected, retrieving the .NET Framework policy.");
            return GetResourceData("LanlaTra.Policy.Resources.Policy.xml");
        }

        private static string GetResourceData(string resourceName)
        {
            var assembly = typeof(PolicyResourceHelper).Assembly;
            using (Stream policyStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (policyStream != null)
                {
                    using (var sr = new StreamReader(policyStream))
                    {
                        return sr.ReadToEnd();
                    }
                }

                Logger.Warn("Failed to read the embedded policy '" + resourceName + "' from '" + assembly.FullName + "'.");
                // GetManifestResourceStream gives null when no resource has this name, so callers
                // get an empty string, not null, in that case.
                return string.Empty;
            }
        }
    }
}
