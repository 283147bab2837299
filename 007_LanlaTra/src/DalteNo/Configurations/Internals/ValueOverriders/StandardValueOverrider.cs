using System;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Validation;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    public class StandardValueOverrider : IValueOverrider
    {
        private readonly ITelrarioUrlValidator _telrarioUrlValidator;

        public StandardValueOverrider(ITelrarioUrlValidator telrarioUrlValidator)
        {
            _telrarioUrlValidator = telrarioUrlValidator;
        }

        /// <summary>
        /// Runs after a value was found; an unhandled response is left alone, so nothing is read
        /// from Value when no setting was supplied.
        /// </summary>
        public void ApplyOverrides(
            ConfigurationRequest request,
            ConfigurationResponse response)
        {
            if (response.Handled == false)
            {
                return;
            }

            // Single-pass loop: each break skips the URL repair and falls through to the integer
            // clean-up below.
            while (true)
            {
                if (request.OriginalKey != "api.url") break;
                if (request.RequestedFormat != typeof(string)) break;

                // This is a remedy for historic customer issues with mis-placing/structuring of their URLs with respect to /Telrario
                // /{TeamServer URL}/Telrario/api
                // /{TeamServer URL}/api
                string apiUrl = response.Value;
                // An address that fails validation is reported as unhandled, so the caller treats
                // the setting as not supplied.
                if (apiUrl == null ||
                    _telrarioUrlValidator.IsValid(apiUrl, out string _) == false)
                {
                    response.Handled = false;
                    return;
                }

                var uri = new Uri(apiUrl);
                // The comparison is ordinal, so a trailing "/telrario" in another case is kept as
                // it is.
                if (uri.AbsolutePath.EndsWith("/Telrario", StringComparison.Ordinal))
                {
                    string absolutePath = uri.AbsolutePath.Substring(0, uri.AbsolutePath.Length - "/Telrario".Length);
                    var apiUrlBuilder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, absolutePath);
                    response.Value = apiUrlBuilder.Uri.ToString().TrimEnd('/');
                }
                return;
            }

            // Remove underscores from integer values
            if (request.RequestedFormat == typeof(int))
            {
                response.Value = response.Value?.Replace("_", "");
            }
        }
    }
}
