using System.IO;
using System.Reflection;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace Telrario.TeamServer.Utilities
{
    /// <summary>
    /// Retrieves embedded resources.
    /// </summary>
    public class ResourceHelper : IResourceHelper
    {
        /// <summary>
        /// Fixed at construction, so the policy chosen never changes for the life of this instance.
        /// </summary>
        private readonly bool _isNetCore;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ResourceHelper");

        public ResourceHelper(IRuntimeUtil runtimeUtil)
        {
            _isNetCore = runtimeUtil.NetCore;
        }

        /// <summary>
        /// Retrieve the current .NET Core or .NET Framework policy
        /// Note: this policy is not user-supplied. This is the default policy shipped with the TeamServer
        /// </summary>
        public string GetPolicyContent()
        {
            // Only one policy is returned; the .NET Core file is never merged with the .NET
            // Framework one.
            if (_isNetCore)
            {
                Logging.LogVerbose(".NET Core was detected, retrieving the .NET Core policy.");
                return GetResourceData("Telrario.TeamServer.policyNetCore.xml");
            }
            Logging.LogVerbose(".NET Framework was detected, retrieving the .NET Framework policy.");
            return GetResourceData("Telrario.TeamServer.policy.xml");
        }

        /// <summary>
        /// Gets the embedded resource's content
        ///
        /// Step 1 - Get the assembly the embedded resource lives in
        /// Step 2 - get the stream
        /// </summary>
        private static string GetResourceData(string resourceName)
        {
            // The resource names assume the policy files are embedded in this same assembly under
            // the Telrario.TeamServer namespace.
            var assembly = typeof(ResourceHelper).Assembly;
            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream returns null when no resource matches the name, for
                // example after a rename or a build change.
                if (resourceStream != null)
                {
                    using (var reader = new StreamReader(resourceStream))
                    {
                        var resourceContent = reader.ReadToEnd();

                        return resourceContent;
                    }
                }
                Logger.Warn($"Failed to read the embedded policy '{resourceName}' from '{assembly.FullName}'.");
            }

            // A missing resource yields an empty string rather than an exception, so callers must
            // handle empty policy content.
            return string.Empty;
        }
    }
}
