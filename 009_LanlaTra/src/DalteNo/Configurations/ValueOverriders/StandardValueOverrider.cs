using DalteNo.Configurations;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueOverriders;
using System;
using System.Runtime.Versioning;

namespace DalteNo.Configurations.ValueOverriders
{
    /// <summary>
    /// Handles general value to value overrides.
    /// </summary>
    public class StandardValueOverrider : IValueOverrider
    {
        /// <summary>
        /// Only one branch runs: the api.url branch comes first, so a string request for that key
        /// never reaches separator removal.
        /// </summary>
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            // ignore failed responses
            if (!response.Handled)
            {
                return;
            }
            
            // Fix OnBoard BaseUrl to include everything 
            // except for the 'orgs' part of it.
            // We need to find the original string value, not the requested converted type
            if (request.OriginalKey == "api.url" && request.RequestedFormat == typeof(string))
            {
                // A relative or malformed URL is marked unhandled instead of passed on.
                if (Uri.IsWellFormedUriString(response.Value, UriKind.Absolute))
                {
                    Uri teamServerUri = new Uri(response.Value);

                    if (teamServerUri.AbsolutePath.Length > 1)
                    {
                        response.Value = teamServerUri.AbsoluteUri.Substring(0, 
                            teamServerUri.AbsoluteUri.Length - (teamServerUri.AbsolutePath.Length));
                    }
                }
                else
                {
                    response.Handled = false;
                }
            }

            // Remove numeric separators
            // Needed for any *_ms timeout values for Thread.Join() etc.
            else if (request.RequestedFormat == typeof(int))
            {
                // For example "30_000" becomes "30000" so it parses as an int.
                response.Value = response.Value.Replace("_", "");
            }

            else if (request.OriginalKey == "agent.auto_update.enable")
            {
                // this is deprecated
                if (response.Value == "Disabled")
                {
                    // The old value "Disabled" is mapped to "false"; any other value passes
                    // through unchanged.
                    response.Value = "false"; 
                }
            }
        }
    }
}
