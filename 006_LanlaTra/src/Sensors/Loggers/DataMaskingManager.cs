using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanlaTra.Sensors.Loggers
{
    public class DataMaskingManager : IDataMaskingManager
    {
        private readonly IHttpUtility _httpUtility;

        private DataMaskingSettings _dataMaskingSettings;

        public DataMaskingManager(IHttpUtility httpUtility)
        {
            _httpUtility = httpUtility;
        }

        public void Initialize(DataMaskingSettings dataMaskingSettings)
        {
            _dataMaskingSettings = dataMaskingSettings;
        }

        public bool TryGetMaskedValue(string name, UserInputDTM userInput, UserInputType valueType, out string maskedValue)
        {
            // Framework fields are checked before the null-name and settings checks, so they are
            // redacted even when no masking rules are configured.
            if (valueType == UserInputType.HTTP_PARAMETER_VALUE && AspNetUtil.IsAspNetFrameworkField(name))
            {
                // ASP.NET viewstate data is too big to ever use normally and too important to be lossy even when trimmed, so we just mask it entirely
                maskedValue = "telrario-redacted-asp-net";
                return true;
            }

            // A value is left unmasked when it is the same name and type as the flagged user
            // input, which keeps the attack input visible.
            if (string.IsNullOrEmpty(name) || 
                _dataMaskingSettings?.Rules == null || 
                (userInput != null && userInput.Type == valueType && userInput?.Name == name))
            {
                maskedValue = null;
                return false;
            }

            // Only mask a single value: first matching rule wins, and we only apply the masked value to a single source
            // because having multiple input sources isn't a common pattern and it would be ambiguous where an input came from
            var settings = _dataMaskingSettings;
            for (var i = 0; i < settings.Rules.Count; i++)
            {
                var rule = settings.Rules[i];
                // Keywords are compared to the whole name, ignoring case; a keyword that only
                // appears inside a longer name does not match.
                if(rule.Keywords?.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    // For example, a rule named "Password" yields "telrario-redacted-password".
                    var maskName = !string.IsNullOrEmpty(rule.Name) ? rule.Name.ToLowerInvariant() : "value";
                    maskedValue = $"telrario-redacted-{maskName}";
                    return true;
                }
            }

            maskedValue = null;
            return false;
        }

        public bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString)
        {
            // If the entire query string is the flagged input it is left unmasked; the caller
            // receives false and null.
            if (string.IsNullOrEmpty(originalQueryString) || (userInput != null && userInput.Type == UserInputType.QUERYSTRING))
            {
                maskedQueryString = null;
                return false;
            }

            var parsedValues = _httpUtility.ParseQueryString(originalQueryString);
            return TryGetMaskedKeyValuePairString(parsedValues, userInput, UserInputType.HTTP_PARAMETER_VALUE, "&", out maskedQueryString);
        }

        public bool TryGetMaskedCookieHeader(string originalCookieHeader, UserInputDTM userInput, out string maskedCookieHeader)
        {
            if (string.IsNullOrEmpty(originalCookieHeader))
            {
                maskedCookieHeader = null;
                return false;
            }

            var parsedValues = _httpUtility.ParseCookieHeader(originalCookieHeader);
            return TryGetMaskedKeyValuePairString(parsedValues, userInput, UserInputType.COOKIE_VALUE, "; ", out maskedCookieHeader);
        }

        public bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody)
        {
            if (string.IsNullOrEmpty(originalBody) || (userInput != null && userInput.Type == UserInputType.BODY
                && (_dataMaskingSettings == null || !_dataMaskingSettings.ShouldMaskHttpBody)))
            {
                maskedBody = null;
                return false;
            }

            // Whole-body masking also redacts a body that is itself the flagged input.
            if (_dataMaskingSettings != null && _dataMaskingSettings.ShouldMaskHttpBody)
            {
                maskedBody = "telrario-redacted-body";
                return true;
            }

            // Only implement masking on form body, as it's difficult/expensive to parse other body types without firing off a UserInput that might not otherwise be in effect.
            if (string.Equals(contentType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var parsedValues = _httpUtility.ParseQueryString(originalBody);
                return TryGetMaskedKeyValuePairString(parsedValues, userInput, UserInputType.HTTP_PARAMETER_VALUE, "&", out maskedBody);
            }

            maskedBody = null;
            return false;
        }

        /// <summary>
        /// Implements masking on cap types like cookie/query/form that have similar masking approaches.
        /// </summary>
        private bool TryGetMaskedKeyValuePairString(List<NameValuePair> parsedValues, UserInputDTM userInput, UserInputType valueType, string separator, out string maskedString)
        {
            var masksApplied = false;

            for(var i = 0; i < parsedValues.Count; i++)
            {
                var nameValuePair = parsedValues[i];

                if(TryGetMaskedValue(nameValuePair.name, userInput, valueType, out var maskedValue))
                {
                    // Writing to the pair's value only affects the list entry if NameValuePair is
                    // a reference type.
                    nameValuePair.value = maskedValue;
                    masksApplied = true;
                }
            }

            if (!masksApplied)
            {
                maskedString = null;
                return false;
            }

            // Rebuild the string from the parsed components
            maskedString = BuildKeyValuePairString(parsedValues, separator);

            return true;
        }

        private string BuildKeyValuePairString(List<NameValuePair> nameValuePairs, string separator)
        {
            var sb = new StringBuilder();

            for(var i = 0; i < nameValuePairs.Count; i++)
            {
                var nvp = nameValuePairs[i];

                // Writing the separator only once the buffer is non-empty avoids a leading
                // separator, for example "a=1&b=2".
                if (sb.Length > 0)
                    sb.Append(separator);

                // Names and values are URL-encoded even for cookies, so the rebuilt string may not
                // match the original byte for byte.
                sb.Append(_httpUtility.UrlEncode(nvp.name)).Append("=").Append(_httpUtility.UrlEncode(nvp.value));
            }

            return sb.ToString();
        }
    }
}
