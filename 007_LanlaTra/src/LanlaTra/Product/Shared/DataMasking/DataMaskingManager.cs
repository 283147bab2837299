/*
 * Replaces values in request data with redaction markers: single named values, query strings,
 * cookie headers and request bodies. Initialize stores the settings; until it runs, or when the
 * settings hold no rule list, TryGetMaskedValue only masks parameter values that
 * AspNetUtil.IsAspNetFrameworkField accepts. Query strings, cookies and form bodies are parsed
 * into name/value pairs by the injected IHttpUtility, each pair is checked with TryGetMaskedValue,
 * and the string is rebuilt only when at least one pair is masked. Each Try method returns false
 * with a null result when the original should be kept.
 */
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace LanlaTra.Product.Shared.DataMasking
{
    public class DataMaskingManager : IDataMaskingManager
    {
        private readonly IHttpUtility _httpUtility;

        /// <summary>
        /// Null until Initialize runs; a null value disables rule-based and whole-body masking.
        /// </summary>
        private DataMaskingSettings? _dataMaskingSettings;

        private const string RedactedVectorString = "telrario-redacted-vector";

        public DataMaskingManager(IHttpUtility httpUtility)
        {
            _httpUtility = httpUtility;
        }

        public bool ShouldMaskAttackVector { get; private set; }

        public void Initialize(DataMaskingSettings? dataMaskingSettings)
        {
            _dataMaskingSettings = dataMaskingSettings;
            // Only an explicit true enables vector masking; null settings leave it false.
            ShouldMaskAttackVector = dataMaskingSettings?.ShouldMaskAttackVector == true;
        }

        /// <summary>
        /// Gets the value to use instead of the <paramref name="userInput"/>. A <paramref name="name"/> input is
        /// used since producers may have specialized to this value as well.
        /// </summary>
        public bool TryGetMaskedValue(string name, UserInputDTM? userInput, UserInputType valueType,
            [NotNullWhen(returnValue: true)] out string? maskedValue)
        {
            // Checked before the settings, so a matching parameter value is masked even when
            // Initialize has not run or no rules exist.
            if (valueType == UserInputType.PARAMETER_VALUE && AspNetUtil.IsAspNetFrameworkField(name))
            {
                maskedValue = "telrario-redacted-asp-net";
                return true;
            }

            // With no name or no rule list nothing else can match, so the value is kept.
            if (string.IsNullOrEmpty(name) || _dataMaskingSettings?.Rules is not IList<DataMaskingRule> masking)
            {
                maskedValue = null;
                return false;
            }

            // The attack vector is never matched against keyword rules: it is replaced only when
            // vector masking is on, otherwise kept even if a rule names it.
            if (userInput != null && userInput.Type == valueType && userInput.Name == name)
            {
                if (_dataMaskingSettings.ShouldMaskAttackVector)
                {
                    maskedValue = RedactedVectorString;
                    return true;
                }

                maskedValue = null;
                return false;
            }

            // Rules are tried in list order and the first with a case-insensitively matching
            // keyword decides the label; keyword "pwd" matches name "PWD".
            for (int i = 0; i < masking.Count; i++)
            {
                DataMaskingRule rule = masking[i];
                if (rule.Keywords?.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    // A rule named "Password" yields "telrario-redacted-password"; an unnamed rule
                    // yields "telrario-redacted-value".
                    string partName = string.IsNullOrEmpty(rule.Name) ? "value" : rule.Name.ToLowerInvariant();
                    maskedValue = "telrario-redacted-" + partName;
                    return true;
                }
            }

            maskedValue = null;
            return false;
        }

        public bool TryGetMaskedQueryString(string? originalQueryString, UserInputDTM? userInput,
            [NotNullWhen(returnValue: true)] out string? maskedQueryString)
        {
            // An empty query string, or one that is itself the attack vector while vector masking
            // is off, is kept without parsing.
            if (string.IsNullOrEmpty(originalQueryString) || (userInput is not null && userInput.Type == UserInputType.QUERYSTRING
                && _dataMaskingSettings?.ShouldMaskAttackVector != true))
            {
                maskedQueryString = null;
                return false;
            }

            IReadOnlyList<ParsedNameValue> parsedVars = _httpUtility.ParseQueryString(originalQueryString);

            return TryGetMaskedKeyValuePairString(parsedVars, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedQueryString);
        }

        public bool TryGetMaskedCookieHeader(string? originalCookieHeader, UserInputDTM? userInput,
            [NotNullWhen(returnValue: true)] out string? maskedCookieHeader)
        {
            // Unlike the query and body paths, a cookie header that is the attack vector is not
            // short-circuited; each cookie is checked as COOKIE_VALUE and rejoined with "; ".
            if (string.IsNullOrEmpty(originalCookieHeader))
            {
                maskedCookieHeader = null;
                return false;
            }

            IReadOnlyList<ParsedNameValue> parsedVars = _httpUtility.ParseCookieHeader(originalCookieHeader);

            return TryGetMaskedKeyValuePairString(parsedVars, userInput, UserInputType.COOKIE_VALUE, "; ", out maskedCookieHeader);
        }

        public bool TryGetMaskedRequestBody(string? originalBody, string? contentType, UserInputDTM? userInput,
            [NotNullWhen(returnValue: true)] out string? maskedBody)
        {
            // A body that is itself the attack vector returns here unless vector or whole-body
            // masking is enabled.
            if (string.IsNullOrEmpty(originalBody) || (userInput is { Type: UserInputType.BODY }
                && _dataMaskingSettings?.ShouldMaskAttackVector != true && _dataMaskingSettings?.ShouldMaskHttpBody != true))
            {
                maskedBody = null;
                return false;
            }

            // Applies only when whole-body masking is off; with both flags on, the next check
            // replaces the body with the body marker instead.
            if (_dataMaskingSettings is { ShouldMaskHttpBody: false, ShouldMaskAttackVector: true } && userInput is not null
                && userInput.Type == UserInputType.BODY)
            {
                maskedBody = RedactedVectorString;
                return true;
            }

            if (_dataMaskingSettings is { ShouldMaskHttpBody: true })
            {
                maskedBody = "telrario-redacted-body";
                return true;
            }

            // Only an exact, case-sensitive match gets per-field masking; a content type with a
            // charset suffix or any other type is kept.
            if (StringComparer.Ordinal.Equals(contentType, "application/x-www-form-urlencoded"))
            {
                IReadOnlyList<ParsedNameValue> parsedVars = _httpUtility.ParseQueryString(originalBody);

                return TryGetMaskedKeyValuePairString(parsedVars, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedBody);
            }

            maskedBody = null;
            return false;
        }

        private bool TryGetMaskedKeyValuePairString(IReadOnlyList<ParsedNameValue> parsedValues, UserInputDTM? userInput,
            UserInputType valueType, string separator, [NotNullWhen(returnValue: true)] out string? maskedString)
        {
            // A scan that stops at the first maskable name comes first, so input needing no
            // masking is never rebuilt or re-encoded.
            bool needsMasking = NeedsMasking(parsedValues, userInput, valueType);
            if (needsMasking)
            {
                maskedString = CreateMaskedString(parsedValues, userInput, valueType, separator);
                return true;
            }

            maskedString = null;
            return false;
        }

        private bool NeedsMasking(IReadOnlyList<ParsedNameValue> parsedValues, UserInputDTM? userInput, UserInputType valueType)
        {
            // For a null list the Count is null and i < null is false, so the loop never runs and
            // nothing is masked.
            for (int i = 0; i < parsedValues?.Count; i++)
            {
                ParsedNameValue nameValue = parsedValues[i];
                if (TryGetMaskedValue(nameValue.Name, userInput, valueType, out _))
                {
                    return true;
                }
            }

            return false;
        }

        private string CreateMaskedString(IReadOnlyList<ParsedNameValue> parsedValues, UserInputDTM? userInput,
            UserInputType valueType, string separator)
        {
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < parsedValues?.Count; i++)
            {
                // The builder is non-empty after every pair because "=" is always appended, so
                // separators fall only between pairs.
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(separator);
                }

                ParsedNameValue nameValue = parsedValues[i];

                // Masked and original values alike are URL-encoded; with a rule keyword "password"
                // and rule name "Secret", the pair becomes password=telrario-redacted-secret.
                string parsedValue = TryGetMaskedValue(nameValue.Name, userInput, valueType, out string? maskedValue)
                    ? _httpUtility.UrlEncode(maskedValue) : _httpUtility.UrlEncode(nameValue.Value);

                // Names are encoded too, so the output is rebuilt wholly from parsed pairs rather
                // than copied from the original string.
                stringBuilder.Append(_httpUtility.UrlEncode(nameValue.Name)).Append("=").Append(parsedValue);
            }

            return stringBuilder.ToString();
        }
    }
}
