/*
 * Adjusts the value in a ConfigurationResponse that has already been found. An api.url string is
 * checked and cut down to scheme, host and port, and an int value loses its underscore separators.
 * A response not marked Handled is left untouched.
 */
using System;
using System.Web;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Validation;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    public class StandardValueOverrider : IValueOverrider
    {
        readonly ITelrarioUrlValidator _telrarioUrlValidator;

        public StandardValueOverrider(
            ITelrarioUrlValidator telrarioUrlValidator)
        {
            _telrarioUrlValidator = telrarioUrlValidator;
        }
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            if (!response.Handled)
            {
                return;
            }

            // Server URL is reduced to scheme, host and port
            if (request.OriginalKey == "api.url" && request.RequestedFormat == typeof(string))
            {
                // A null or invalid URL marks the response unhandled instead of throwing, and this
                // check also keeps bad input away from the Uri constructor below.
                if (response.Value == null || !_telrarioUrlValidator.IsValid(response.Value, out _))
                {
                    response.Handled = false;
                    return;
                }

                var serverUrl = new Uri(response.Value);
                // AbsolutePath is a single slash for a bare host, so only longer paths are
                // trimmed. For example, a path of /api/v1 has 7 characters, and those 7 are cut
                // from the end of AbsoluteUri, leaving scheme, host and port.
                if (serverUrl.AbsolutePath.Length > 1)
                {
                    response.Value = serverUrl.AbsoluteUri.Substring(0, serverUrl.AbsoluteUri.Length - serverUrl.AbsolutePath.Length);
                }
                return;
            }

            // Integers may contain underscores as digit separators
            if (request.RequestedFormat == typeof(int))
            {
                // This applies to every int request, not only one key. For example, 1_000_000
                // becomes 1000000, and a null value stays null because of the ?. operator.
                response.Value = response.Value?.Replace("_", "");
            }

        }
    }
}
