/*
 * Adjusts a value that a provider already handled. An api.url string is cut down to its scheme and
 * authority. Any int value loses its underscores. An agent.auto_update.enable value of Disabled
 * becomes false.
 */
using System;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    public class StandardValueOverrider : IValueOverrider
    {
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            // Only a handled response carries a value to adjust.
            if (!response.Handled)
            {
                return;
            }

            if (request.OriginalKey == "api.url" && request.RequestedFormat == typeof(string))
            {
                // A value that is not an absolute URI is rejected by marking the response
                // unhandled.
                if (!Uri.IsWellFormedUriString(response.Value, UriKind.Absolute))
                {
                    response.Handled = false;
                    return;
                }
                var uri = new Uri(response.Value);
                if (uri.AbsolutePath.Length > 1)
                {
                    response.Value = uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.AbsolutePath.Length);
                }
            }

            else if (request.RequestedFormat == typeof(int))
            {
                // So 1_000 becomes 1000; because of the else-if chain, an int request never
                // reaches the Disabled check.
                response.Value = response.Value.Replace("_", "");
            }

            else if (request.OriginalKey == "agent.auto_update.enable" && response.Value == "Disabled")
            {
                response.Value = "false";
            }
        }
    }
}
