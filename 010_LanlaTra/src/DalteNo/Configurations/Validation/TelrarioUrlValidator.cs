using System;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// Accepts only absolute, well-formed http or https addresses.
    /// </summary>
    public class TelrarioUrlValidator : ITelrarioUrlValidator
    {
        public bool IsValid(string value, out string error)
        {
            error = null;

            var isValid = Uri.TryCreate(value, UriKind.Absolute, out var uri);

            if (!isValid)
            {
                error = "Value is not a valid URI string";
                return false;
            }

            // Rejects strings that Uri parsed but that are not well formed as written, such as
            // ones with unescaped spaces.
            if (!uri.IsWellFormedOriginalString())
            {
                error = "Value is not a well formed URI string";
                return false;
            }

            if (!IsHttpUri(uri))
            {
                error = "Value is not a valid HTTP/HTTPS URL";
                return false;
            }

            return true;
        }

        private static bool IsHttpUri(Uri uri)
        {
            var scheme = uri.Scheme;
            // The scheme is compared without regard to case, so "HTTPS" is accepted.
            return string.Compare("http", scheme, StringComparison.OrdinalIgnoreCase) == 0
                   || string.Compare("https", scheme, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
