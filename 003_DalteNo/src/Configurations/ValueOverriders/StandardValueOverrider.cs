using System;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.ValueOverriders
{
    /// <summary>
    /// Adjusts resolved values so that they fit the format the callers expect:
    /// qualifies the server URL, strips digit separators from numbers and maps legacy values.
    /// </summary>
    public class StandardValueOverrider : IValueOverrider
    {
        /// <inheritdoc cref="IValueOverrider.ApplyOverrides"/>
        public void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response)
        {
            // Unhandled responses are left untouched, which also avoids calling Replace on a null
            // value.
            if (!response.Handled) return;

            if (request.OriginalKey == "api.url" && request.RequestedFormat == typeof(string))
            {
                QualifyServerUrl(response);
                return;
            }

            // Numbers may be written with underscores as digit separators.
            if (request.RequestedFormat == typeof(int))
            {
                // "300_000" becomes "300000" here, before int.TryParse runs.
                response.Value = response.Value.Replace("_", "");
            }
            else if (request.OriginalKey == "agent.auto_update.enable")
            {
                // Only the exact, case-sensitive text "Disabled" is mapped to false.
                if (response.Value == "Disabled")
                {
                    response.Value = "false";
                }
            }
        }

        /// <summary>
        /// Takes a URL (by value), and parse just the fully qualified host into response.Value. The weird format of .NET configuration
        /// yields erroneous URLs that get configured into the new server, and are not compatible with the API.
        /// https://localhost/TelrarioApiTest/oBjEcT/m4yh3me/ becomes https://localhost/
        /// </summary>
        private void QualifyServerUrl(ConfigurationResponse response)
        {
            bool isWellFormedHost = Uri.IsWellFormedUriString(response.Value, UriKind.Absolute);

            if (!isWellFormedHost)
            {
                // Marking the response unhandled makes the agent ignore this value.
                response.Handled = false; // Not a valid URI at all, something wrong in this guy, don't respect it.
                return;
            }

            var uri = new Uri(response.Value);
            // An AbsolutePath of "/" has length 1, so a bare host keeps its trailing slash
            // unchanged.
            if (uri.AbsolutePath.Length > 1)
            {
                response.Value = uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.AbsolutePath.Length);
            }
        }
    }
}
