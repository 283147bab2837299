/*
 * Produces masked copies of request values, query strings, cookie headers and form bodies,
 * replacing the values whose names match configured keyword rules with marker strings. Initialize
 * supplies the settings; until it runs, only ASP.NET framework fields are masked, because the rule
 * check sees null settings. The string methods parse their input into name/value pairs through the
 * HTTP utility, pass each name to TryGetMaskedValue, and rebuild the string only when at least one
 * pair changed. A false result with a null output tells the caller to keep the original text.
 */
namespace LanlaTra.Sensors.Loggers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using DalteNo.TeamServerMessages;
    using LanlaTra.Sensors.Utilities;
    using LanlaTra.Utilities;

    /// <summary>
    /// Replaces sensitive values in request data with "telrario-redacted-..." markers before
    /// reporting, based on configured keyword rules.
    /// </summary>
    public class DataMaskingManager : IDataMaskingManager
    {
        /// <summary>
        /// Parses query strings and cookie headers into pairs, and URL-encodes names and values
        /// when a masked string is rebuilt.
        /// </summary>
        private readonly IHttpUtility httpUtility;

        /// <summary>
        /// Null until Initialize runs; every reader checks for null before using it.
        /// </summary>
        private DataMaskingSettings dataMaskingSettings;

        public DataMaskingManager(IHttpUtility httpUtility)
        {
            this.httpUtility = httpUtility;
        }

        public void Initialize(DataMaskingSettings dataMaskingSettings)
        {
            this.dataMaskingSettings = dataMaskingSettings;
        }

        public bool TryGetMaskedValue(string name, UserInputDTM userInput, UserInputType valueType, out string maskedValue)
        {
            // "asp.net" fields should never be unmasked
            if (AspNetUtil.IsAspNetFrameworkField(name))
            {
                maskedValue = "telrario-redacted-asp-net";
                return true;
            }

            // The reported input is exempt only when its type matches the kind of value being
            // checked: a cookie reported as COOKIE_VALUE stays unmasked in the cookie header, but
            // a query parameter with the same name is still masked because it is checked as
            // PARAMETER_VALUE.
            var inputNameToUnmask = userInput != null && userInput.Type == valueType ? userInput.Name : null;

            // An empty name or a missing rule list leaves nothing to match, so the value is kept.
            var shouldCheckMaskingRules = !string.IsNullOrEmpty(name) && this.dataMaskingSettings?.Rules != null;

            // The ASP.NET check above runs first, so an ASP.NET field is masked even when it is
            // the reported input.
            if (!shouldCheckMaskingRules || name == inputNameToUnmask)
            {
                maskedValue = null;
                return false;
            }

            // Check if name matches our rules to mask
            foreach (var rule in this.dataMaskingSettings.Rules)
            {
                var keywords = rule.Keywords;

                // Names must match a keyword exactly, ignoring case. The first matching rule sets
                // the marker; for example, a rule named "Password" gives
                // "telrario-redacted-password".
                if (keywords != null && keywords.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                {
                    // A rule without a name gives "telrario-redacted-value".
                    var nameReplacement = rule.Name != null ? rule.Name.ToLowerInvariant() : "value";
                    maskedValue = $"telrario-redacted-{nameReplacement}";
                    return true;
                }
            }

            maskedValue = null;
            return false;
        }

        public bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString)
        {
            // When the query string as a whole is the reported input, none of it is masked.
            if (string.IsNullOrEmpty(originalQueryString) ||
                userInput != null && userInput.Type == UserInputType.QUERYSTRING)
            {
                maskedQueryString = null;
                return false;
            }

            var nameValuePairs = this.httpUtility.ParseQueryString(originalQueryString);
            // For "user=bob&password=x" and a rule named Password that has the keyword "password",
            // the result is "user=bob&password=telrario-redacted-password".
            return this.TryMaskBasedOnUnescapedNameValuePairs(nameValuePairs, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedQueryString);
        }

        public bool TryGetMaskedCookieHeader(string originalCookieHeader, UserInputDTM userInput, out string maskedCookieHeader)
        {
            if (string.IsNullOrEmpty(originalCookieHeader))
            {
                maskedCookieHeader = null;
                return false;
            }

            var nameValuePairs = this.httpUtility.ParseCookieHeader(originalCookieHeader);
            return this.TryMaskBasedOnUnescapedNameValuePairs(nameValuePairs, userInput, UserInputType.COOKIE_VALUE, "; ", out maskedCookieHeader);
        }

        public bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody)
        {
            // A form body that carries the reported parameter is still masked; per-field masking
            // leaves the reported parameter itself unmasked.
            if (string.IsNullOrEmpty(originalBody))
            {
                maskedBody = null;
                return false;
            }

            // This flag replaces any non-empty body before the content type is looked at, so
            // bodies that are not forms are masked too.
            if (this.dataMaskingSettings != null && this.dataMaskingSettings.ShouldMaskHttpBody)
            {
                maskedBody = $"telrario-redacted-body";
                return true;
            }

            // The comparison is exact and case-sensitive, so a header such as
            // "application/x-www-form-urlencoded; charset=utf-8" does not match and the body is
            // kept.
            if (!string.Equals(contentType, "application/x-www-form-urlencoded", StringComparison.Ordinal))
            {
                maskedBody = null;
                return false;
            }

            var nameValuePairs = this.httpUtility.ParseQueryString(originalBody);
            return this.TryMaskBasedOnUnescapedNameValuePairs(nameValuePairs, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedBody);
        }

        /// <summary>
        /// Shared by the query string, cookie and form body paths, which differ only in the input
        /// type passed for the reported-input exemption and in the separator used to rebuild the
        /// string.
        /// </summary>
        private bool TryMaskBasedOnUnescapedNameValuePairs(
            List<NameValuePair> rawNameValuePairs,
            UserInputDTM userInput,
            UserInputType userInputValueType,
            string separator,
            out string maskedUnescapedValue)
        {
            var pairWasMasked = false;

            // check each name to see if it should be masked; modify list in place
            for (var i = 0; i < rawNameValuePairs.Count; i++)
            {
                var nameValuePair = rawNameValuePairs[i];

                if (this.TryGetMaskedValue(nameValuePair.name, userInput, userInputValueType, out var mask))
                {
                    nameValuePair.value = mask;
                    pairWasMasked = true;
                }
            }

            // convert updated list to string
            if (pairWasMasked)
            {
                // Despite its name, this builder also joins query strings and form bodies, using
                // the separator it is given.
                maskedUnescapedValue = this.GenerateCookieHeader(rawNameValuePairs, separator);
                return true;
            }
            else
            {
                maskedUnescapedValue = null;
                return false;
            }
        }

        /// <summary>
        /// Writes each pair as encoded name, "=", encoded value, in list order. Pairs (a, 1) and
        /// (b, 2) with "; " give "a=1; b=2".
        /// </summary>
        private string GenerateCookieHeader(List<NameValuePair> nameValuePairs, string separator)
        {
            var builder = new StringBuilder();

            for (var i = 0; i < nameValuePairs.Count; i++)
            {
                var nameValuePair = nameValuePairs[i];

                // Puts the separator only between pairs, never before the first or after the last.
                if (builder.Length > 0)
                {
                    builder.Append(separator);
                }

                builder
                    .Append(this.httpUtility.UrlEncode(nameValuePair.name))
                    .Append("=")
                    .Append(this.httpUtility.UrlEncode(nameValuePair.value));
            }

            return builder.ToString();
        }
    }
}
