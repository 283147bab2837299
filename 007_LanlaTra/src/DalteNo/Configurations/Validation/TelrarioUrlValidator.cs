using System;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// Validates whether a URL is correctly formed for a value 
    /// to be used as an API target URL.
    /// </summary>
    public class TelrarioUrlValidator : ITelrarioUrlValidator
    {
        /// <summary>
        /// Check whether a URI is a well formed API target URI.
        /// 
        /// Is it a valid URI?
        /// Is it a well formed URI?
        /// Is it a http or https URI?
        /// </summary>
        /// <param name="value">URI to validate</param>
        /// <param name="error">Error message about why if unsuccessful</param>
        /// <returns></returns>
        public bool IsValid(string value, out string error)
        {
            error = null;
            
            // A relative value such as "/api" fails here because only absolute URIs are accepted.
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                error = "Value is not a valid URI string";
                return false;
            }

            // This rejects strings that Uri could parse only after escaping or normalizing them,
            // for example ones with unescaped spaces.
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

        /// <summary>
        /// Check whether the URI scheme is either HTTP or HTTPS.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private static bool IsHttpUri(Uri uri)
        {
            var scheme = uri.Scheme;
            return string.Compare("http", scheme, StringComparison.OrdinalIgnoreCase) == 0 ||
                   string.Compare("https", scheme, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
