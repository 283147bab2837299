namespace LanlaTra.Sensors.Loggers
{
    using Common.TeamServerMessages;
	using Common.TeamServerMessages.AppCreate;
	using System;
	using System.Collections.Generic;
    using DalteNo.TeamServerMessages.ApplicationActivity;
	using LanlaTra.Sensors.Utilities;
	using LanlaTra.Utilities;
	using System.Linq;
	using System.Text;

    /// <summary>
    /// DataMaskingManager is responsible parsing and evaluating data containers for masking
    ///
    /// It is also responsible for exposing methods that return masked values for attack vector or queryString
    /// </summary>
    public class DataMaskingManager : IDataMaskingManager
	{
		/// <summary>
		/// Http Utility - used to generate URL safe string
		/// </summary>
		private readonly IHttpUtility _httpUtility;

		/// <summary>
		/// Represents the current app DataMaskingSettings
		/// </summary>
		private DataMaskingSettings _dataMaskingSettings;

		/// <summary>
		/// Value used in place of a redacted attack vector
		/// </summary>
		private const string RedactedVectorString = "telrario-redacted-vector";

		/// <summary>
		/// Creates a new instance of DataMaskingManager
		/// </summary>
		/// <param name="httpUtility"></param>
		public DataMaskingManager(IHttpUtility httpUtility)
		{
			this._httpUtility = httpUtility;
		}


		/// <inheritdoc />
		/// <summary>
		/// True if data that is tracked as an attack vector should be masked
		/// </summary>
		public bool ShouldMaskAttackVector { get; private set; }

        /// <inheritdoc />
        /// <summary>
        /// Initializes the DataMasking Rules
        /// </summary>
        /// <param name="dataMaskingSettings"></param>
        public void Initialize(DataMaskingSettings dataMaskingSettings)
		{
			this._dataMaskingSettings = dataMaskingSettings;
			// Missing settings mean attack vectors are not masked.
			ShouldMaskAttackVector = dataMaskingSettings?.ShouldMaskAttackVector == true;
		}

        /// <inheritdoc />
        /// <summary>
        /// Gets a masked value for a given name and input value.
        /// </summary>
        /// <param name="name">The name of the input to possibly mask</param>
        /// <param name="userInput">The user input to possibly mask</param>
        /// <param name="valueType">The user input value type</param>
        /// <param name="maskedValue">The masked value</param>
        /// <returns>
        /// True if a mask was found for the name/input value pair. Otherwise false.
        /// </returns>
        public bool TryGetMaskedValue(
			string name,
			UserInputDTM userInput,
			UserInputType valueType,
			out string maskedValue) {
			// ASP.NET framework fields are masked for parameter values before the settings check,
			// so this applies even when Initialize was never called or no rules exist.
			if (valueType == UserInputType.PARAMETER_VALUE && AspNetUtil.IsAspNetFrameworkField(name))
			{
				maskedValue = "telrario-redacted-asp-net";
				return true;
			}

			// Without a name or rules, only the framework-field check above can mask.
			if (string.IsNullOrEmpty(name)
			    || _dataMaskingSettings?.Rules == null)
			{
				maskedValue = null;
				return false;
			}

			// This pair is the attack input itself. It is masked only when attack-vector masking
			// is on; otherwise it is returned unmasked and keyword rules are not consulted for it.
			if (userInput != null
			    && userInput.Type == valueType
			    && userInput?.Name == name)
			{
				if (_dataMaskingSettings.ShouldMaskAttackVector)
				{
					maskedValue = RedactedVectorString;
					return true;
				}

				maskedValue = null;
				return false;
			}

			// The loop reads one settings instance, even if Initialize replaces the field
			// meanwhile.
			var dataMaskingSettings = _dataMaskingSettings;
			for (var i = 0; i < dataMaskingSettings.Rules.Count; i++)
			{
				var dataMaskingRule = dataMaskingSettings.Rules[i];
				// Keywords match the name ordinally, ignoring case. The first matching rule in
				// list order wins, and a rule with null Keywords never matches.
				if (dataMaskingRule.Keywords?.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? false)
				{
					// For example, a rule named "SSN" yields "telrario-redacted-ssn", and an
					// unnamed rule yields "telrario-redacted-value".
					var maskName = !string.IsNullOrEmpty(dataMaskingRule.Name)
								   ? dataMaskingRule.Name.ToLowerInvariant()
								   : "value";
					maskedValue = $"telrario-redacted-{maskName}";
					return true;
				}
			}

			maskedValue = null;
			return false;
		}

        /// <inheritdoc />
        /// <summary>
        /// Gets the masked prefixed queryString
        /// </summary>
        /// <param name="originalQueryString"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedQueryString"></param>
        /// <returns></returns>
        public bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString)
		{
			// && binds tighter than ||. No masked string is produced for an empty query string, or
			// when the whole query string is the attack input and attack-vector masking is off.
			if (string.IsNullOrEmpty(originalQueryString)
				|| userInput != null
				&& userInput.Type == UserInputType.QUERYSTRING
				&& _dataMaskingSettings?.ShouldMaskAttackVector != true)
			{
				maskedQueryString = null;
				return false;
			}

			var parsedValues = _httpUtility.ParseQueryString(originalQueryString);
			return TryGetMaskedKeyValuePairString(parsedValues, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedQueryString);
		}

        /// <inheritdoc />
        /// <summary>
        /// Gets the masked prefixed CookieHeader
        /// </summary>
        /// <param name="originalCookieHeader"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedCookieHeader"></param>
        /// <returns></returns>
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

        /// <inheritdoc />
        /// <summary>
        /// Gets the masked prefixed request body.
        /// </summary>
        /// <param name="originalBody"></param>
        /// <param name="contentType"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedBody"></param>
        /// <returns></returns>
        public bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody)
		{
			// When the body itself is the attack input, no masked body is returned unless
			// attack-vector or whole-body masking is on.
			if (string.IsNullOrEmpty(originalBody)
				|| userInput != null
				&& userInput.Type == UserInputType.BODY
				&& _dataMaskingSettings?.ShouldMaskAttackVector != true
				&& _dataMaskingSettings?.ShouldMaskHttpBody != true)
			{
				maskedBody = null;
				return false;
			}

			if (_dataMaskingSettings != null)
			{
				// Whole-body masking overrides per-field rules and applies to any content type.
				if (_dataMaskingSettings.ShouldMaskHttpBody)
				{
					maskedBody = "telrario-redacted-body";
					return true;
				}

				if (_dataMaskingSettings.ShouldMaskAttackVector && userInput != null && userInput.Type == UserInputType.BODY)
				{
					maskedBody = RedactedVectorString;
					return true;
				}
			}

			// Only an exact, case-sensitive match of this content type is parsed. Any other value,
			// including null or one with parameters appended, yields no masked body.
			if (!string.Equals(contentType, "application/x-www-form-urlencoded", StringComparison.Ordinal))
			{
				maskedBody = null;
				return false;
			}

			var parsedValues = _httpUtility.ParseQueryString(originalBody);
			return TryGetMaskedKeyValuePairString(parsedValues, userInput, UserInputType.PARAMETER_VALUE, "&", out maskedBody);
		}

		/// <summary>
		/// Gets masked key pair string
		/// </summary>
		/// <param name="parsedValues"></param>
		/// <param name="userInput"></param>
		/// <param name="valueType"></param>
		/// <param name="separator"></param>
		/// <param name="maskedString"></param>
		/// <returns></returns>
		private bool TryGetMaskedKeyValuePairString(
			List<NameValuePair> parsedValues,
			UserInputDTM userInput,
			UserInputType valueType,
			string separator,
			out string maskedString)
		{
			// Returning false lets callers keep the original string untouched. A null or
			// all-unmatched list gives false.
			var noMaskingRequired = true;
			for (var i = 0; i < parsedValues?.Count; i++)
			{
				var nameValuePair = parsedValues[i];
				if (nameValuePair == null)
				{
					continue;
				}
				
				if (TryGetMaskedValue(nameValuePair.name, userInput, valueType, out var maskedValue))
				{
					// Masks in place, so the parsed list is changed and then reserialised below.
					nameValuePair.value = maskedValue;
					noMaskingRequired = false;
				}
			}

			if (noMaskingRequired)
			{
				maskedString = null;
				return false;
			}

			// Rebuilding re-encodes every pair in parsed order, so unmasked pairs may differ in
			// encoding from the original text.
			maskedString = BuildKeyValuePairString(parsedValues, separator);
			return true;
		}

		/// <summary>
		/// Builds a valid url-encoded key-value pair string
		/// </summary>
		/// <param name="nameValuePairs"></param>
		/// <param name="separator"></param>
		/// <returns></returns>
		private string BuildKeyValuePairString(List<NameValuePair> nameValuePairs, string separator)
		{
			var stringBuilder = new StringBuilder();
			for (var i = 0; i < nameValuePairs?.Count; i++)
			{
				var nameValuePair = nameValuePairs[i];
				if (nameValuePair == null)
				{
					continue;
				}

				// The separator goes only between written pairs, skipping nulls. For example,
				// "a=1&pwd=telrario-redacted-password".
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(separator);
				}

				// Names and values are URL-encoded with both separators, cookie headers included.
				stringBuilder.Append(_httpUtility.UrlEncode(nameValuePair.name))
							 .Append("=")
							 .Append(_httpUtility.UrlEncode(nameValuePair.value));
			}

			return stringBuilder.ToString();
		}
	}
}
